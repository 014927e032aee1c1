using System.IO;

namespace BranoMex;

/// <summary>
/// The diagnostics log. It is off until MainWindow turns it on from the diagnostics setting, and
/// then appends one timestamped line per call to debug.log beside the other logs.
/// </summary>
public static class DebugLog
{
    private static readonly object Gate = new();

    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BranoMex", "debug.log");

    /// <summary>
    /// Whether Write records anything.
    /// </summary>
    public static bool Enabled { get; set; }

    /// <summary>
    /// Appends "[time] [category] message" while enabled. Safe from several threads; a failure to
    /// write is ignored so logging can never break the caller.
    /// </summary>
    public static void Write(string category, string message)
    {
        if (!Enabled)
        {
            return;
        }
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{category}] {message}\n");
            }
        }
        catch
        {
        }
    }
}
