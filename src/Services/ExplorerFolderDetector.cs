using System.IO;
using System.Runtime.InteropServices;

namespace BranoMex.Services;

/// <summary>
/// Finds the folder that the foreground File Explorer window shows, through the shell's
/// Shell.Application automation object.
/// </summary>
public static class ExplorerFolderDetector
{
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// The file-system folder of the foreground Explorer window; null when the foreground window
    /// is no Explorer window, shows a virtual folder (such as This PC) or the shell can't be asked.
    /// </summary>
    public static string? TryGetActiveExplorerFolder()
    {
        IntPtr foreground = GetForegroundWindow();
        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType == null) return null;
            dynamic shell = Activator.CreateInstance(shellType)!;
            try
            {
                foreach (dynamic window in shell.Windows())
                {
                    // The list also holds browser windows, whose Document has no Folder: the
                    // binder throws for them, and they are skipped.
                    try
                    {
                        if (new IntPtr((long)window.HWND) != foreground) continue;
                        string path = window.Document.Folder.Self.Path;
                        return Directory.Exists(path) ? path : null;
                    }
                    catch (Exception) { }
                }
            }
            finally
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
        catch (Exception)
        {
            // No shell to ask (COMException) or an unexpected object (RuntimeBinderException).
        }
        return null;
    }
}
