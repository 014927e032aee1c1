using System.IO;
using Newtonsoft.Json;

namespace BranoMex;

/// <summary>
/// The UI strings. Each language of the language box ships as one JSON object (key to text),
/// embedded in the assembly as BranoMex.Strings.&lt;language&gt;.json. A key the loaded language
/// lacks falls back to English, then to the key itself.
/// </summary>
public sealed class Localization
{
    private const string FallbackLanguage = "en";

    /// <summary>The one instance every window asks for its texts.</summary>
    public static Localization Instance { get; } = new();

    private readonly Dictionary<string, string> _english = ReadTable(FallbackLanguage) ?? new();

    /// <summary>The loaded language's table; replaced whole, so readers on other threads see one table or the other.</summary>
    private Dictionary<string, string> _current;

    private Localization()
    {
        _current = _english;
    }

    /// <summary>Switches to the table of the language ("en", "cs"); an unknown language loads English.</summary>
    public void Load(string language)
    {
        _current = ReadTable(language) ?? _english;
    }

    /// <summary>
    /// The text for the key in the loaded language. With arguments, its {0}, {1}… are filled in;
    /// without, the text comes back as written, so a caller may format it itself.
    /// </summary>
    public string T(string key, params object[] args)
    {
        if (!_current.TryGetValue(key, out var text) && !_english.TryGetValue(key, out text))
        {
            text = key;
        }
        return args.Length == 0 ? text : string.Format(text, args);
    }

    /// <summary>Reads a language's embedded table; null when the assembly holds none for it.</summary>
    private static Dictionary<string, string>? ReadTable(string language)
    {
        using var stream = typeof(Localization).Assembly.GetManifestResourceStream($"BranoMex.Strings.{language}.json");
        if (stream == null)
        {
            return null;
        }
        using var reader = new StreamReader(stream);
        return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
    }
}
