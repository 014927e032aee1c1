namespace BranoMex.Models;

/// <summary>
/// The currently running build's version, from the assembly's own metadata.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// ToString(3) gives Major.Minor.Build, for example "1.4.2", with "0.0.0" used when no version
    /// is present.
    /// </summary>
    public static string Current { get; } =
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
}
