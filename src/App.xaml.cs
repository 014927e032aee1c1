using BranoMex.Services;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace BranoMex;

public partial class App : System.Windows.Application
{
    private int _reportedFaults;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Registered before the remaining startup steps so faults in them are also caught and
        // logged.
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        // Started by UpdateService.LaunchApplier: copy this version over the install folder and
        // exit with the applier's result; the main window never opens.
        if (e.Args.Length >= 3 && e.Args[0] == UpdateService.ApplyUpdateArg)
        {
            Environment.Exit(UpdateApplier.Run(e.Args[1], int.Parse(e.Args[2]), e.Args[3..]));
        }

        Localization.Instance.Load("en");
        ThemeManager.Apply(AppSettings.Load().Theme);
        FirewallRuleOk = EnsureFirewallRule();
    }

    /// <summary>A fault must not take the running app down; log it and show the first few
    /// to the user instead.</summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
    {
        DebugLog.Write("App", $"unhandled: {args.Exception}");
        LogToStartupLog(args.Exception);
        var mainWindowHasLoaded = MainWindow is { IsLoaded: true };

        // Always handle: the alternative (crash) loses the user's in-flight remote session.
        args.Handled = true;
        // A fault before the main window has loaded is treated as a startup failure. It is shown
        // once, and the app exits with code -1.
        if (!mainWindowHasLoaded)
        {
            MessageBox.Show($"BranoMex.cc failed to start:\n\n{args.Exception.Message}", "BranoMex.cc — Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(-1);
            return;
        }
        // Only the first three faults are shown to the user. Every fault is still logged above.
        if (++_reportedFaults > 3)
        {
            return;
        }
        try
        {
            Dialog.Error(Localization.Instance.T("Fault_Title"), Localization.Instance.T("Fault_Body", args.Exception.Message));
        }
        catch
        {
            // Fallback for when the themed dialog or localization itself throws.
            System.Windows.MessageBox.Show(args.Exception.Message, "BranoMex.cc", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Appends the exception to the startup log in the local application data folder.</summary>
    private static void LogToStartupLog(Exception ex)
    {
        try
        {
            // Resolves to the local application data folder, under BranoMex\startup.log. Logging
            // failures are ignored so the handler can't throw.
            var logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BranoMex", "startup.log");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Unhandled dispatcher exception:\n{ex}\n\n");
        }
        catch { }
    }

    /// <summary>
    /// Whether the inbound firewall allow rule for this exe is in place.
    /// </summary>
    public static bool FirewallRuleOk { get; private set; }

    public static bool RetryFirewallRule()
    {
        FirewallRuleOk = EnsureFirewallRule();
        return FirewallRuleOk;
    }

    /// <summary>
    /// Any exception or nonzero netsh exit yields false, which RetryFirewallRule lets the caller
    /// try again later.
    /// </summary>
    private static bool EnsureFirewallRule()
    {
        try
        {
            var exe = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exe))
            {
                return false;
            }
            var showExitCode = RunNetsh(
                ["advfirewall", "firewall", "show", "rule", "name=BranoMex.cc", "verbose"],
                out var showOutput);
            // This is a case-insensitive substring test on the verbose output, so a rule pointing
            // at this exe's path counts as present.
            if (showExitCode == 0 && showOutput.Contains(exe, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A rule with this name exists but for another path, e.g. after the exe moved. It is
            // deleted so the add below doesn't leave duplicates.
            if (showExitCode == 0)
            {
                _ = RunNetsh(["advfirewall", "firewall", "delete", "rule", "name=BranoMex.cc"], out _);
            }

            var exitCode = RunNetsh([
                "advfirewall", "firewall", "add", "rule",
                "name=BranoMex.cc",
                "dir=in",
                "action=allow",
                $"program={exe}",
                "enable=yes",
                "profile=private,domain",
            ], out _);
            return exitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    private static int RunNetsh(string[] arguments, out string output)
    {
        using var nsh = new Process();
        nsh.StartInfo.FileName = "netsh";
        foreach (var arg in arguments) nsh.StartInfo.ArgumentList.Add(arg);
        nsh.StartInfo.UseShellExecute = false;
        nsh.StartInfo.RedirectStandardOutput = true;
        nsh.StartInfo.RedirectStandardError = true;
        nsh.StartInfo.CreateNoWindow = true;
        nsh.Start();
        // Standard output is drained before waiting so a full pipe buffer can't stall netsh. After
        // 3000 ms, -1 is returned.
        output = nsh.StandardOutput.ReadToEnd();
        if (!nsh.WaitForExit(3000) || !nsh.HasExited)
        {
            return -1;
        }
        return nsh.ExitCode;
    }
}
