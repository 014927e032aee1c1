/*
 * Offers, at most once per saved settings, to open the OpenH264 releases page with the system's
 * URL handler. The shown flag is saved before the dialog appears, so the prompt does not come back
 * whether the user accepts, declines, or the app exits while it is open. A failure to launch the
 * page is only logged.
 */
namespace BranoMex.Services.Capture;

/// <summary>
/// Shows a one-time "you can download the OpenH264 DLL yourself" prompt.
/// </summary>
public static class OpenH264Provisioning
{
    private const string CiscoReleasesUrl = "https://github.com/cisco/openh264/releases";

    public static void ShowOnceIfNeeded(System.Windows.Window owner)
    {
        var settings = AppSettings.Load();
        if (settings.OpenH264PromptShown)
        {
            return;
        }
        settings.OpenH264PromptShown = true;
        AppSettings.Save(settings);

        var loc = Localization.Instance;
        if (BranoMex.Services.Dialog.Confirm(
            loc.T("OpenH264_Title"),
            loc.T("OpenH264_Body"),
            loc.T("OpenH264_OpenPage"),
            loc.T("OpenH264_NotNow"),
            BranoMex.Dialogs.DialogKind.Info,
            owner))
        {
            try
            {
                // UseShellExecute lets the operating system open the URL with its registered
                // handler, since a URL cannot be started as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CiscoReleasesUrl)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                DebugLog.Write("Codec", $"failed to open Cisco releases page: {ex.GetType().Name} {ex.Message}");
            }
        }
    }
}
