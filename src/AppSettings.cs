using System.IO;
using Newtonsoft.Json;

namespace BranoMex;

/// <summary>
/// Reads and writes the settings file, settings.json beside the other logs in the local
/// application data folder. Every Load reads the file again, so it reflects the last Save.
/// </summary>
public static class AppSettings
{
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BranoMex", "settings.json");

    /// <summary>
    /// The saved settings, or the defaults when the file is missing or can't be read.
    /// </summary>
    public static AppSettingsData Load()
    {
        try
        {
            lock (Gate)
            {
                return JsonConvert.DeserializeObject<AppSettingsData>(File.ReadAllText(FilePath)) ?? new AppSettingsData();
            }
        }
        catch (Exception)
        {
            return new AppSettingsData();
        }
    }

    /// <summary>
    /// Writes the settings to a file beside the settings file and then puts it in its place, so a
    /// failure part-way leaves the previous file whole.
    /// </summary>
    public static void Save(AppSettingsData data)
    {
        string path = FilePath;
        string temp = path + ".tmp";
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(temp, JsonConvert.SerializeObject(data, Formatting.Indented));
            File.Move(temp, path, true);
        }
    }
}
