using System.IO;
using Newtonsoft.Json;

namespace BranoMex;

/// <summary>
/// Reads and writes the settings file, settings.json beside the other logs in the local
/// application data folder. The file is read once; every Load hands out that same object, so a
/// Save from one window never puts back another window's older values.
/// </summary>
public static class AppSettings
{
    private static readonly object Gate = new();
    private static AppSettingsData? _current;
    private static string? _currentPath;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BranoMex", "settings.json");

    /// <summary>
    /// The saved settings, or the defaults when the file is missing or can't be read. The file is
    /// read the first time (and again only when its folder moves); later calls get the same object.
    /// </summary>
    public static AppSettingsData Load()
    {
        string path = FilePath;
        lock (Gate)
        {
            if (_current == null || _currentPath != path)
            {
                try
                {
                    _current = JsonConvert.DeserializeObject<AppSettingsData>(File.ReadAllText(path)) ?? new AppSettingsData();
                }
                catch (Exception)
                {
                    _current = new AppSettingsData();
                }
                _currentPath = path;
            }
            return _current;
        }
    }

    /// <summary>
    /// Writes the settings to the settings file; they are what later Loads return.
    /// </summary>
    public static void Save(AppSettingsData data)
    {
        string path = FilePath;
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented));
            _current = data;
            _currentPath = path;
        }
    }
}
