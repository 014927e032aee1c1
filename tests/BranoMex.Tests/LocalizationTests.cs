using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace BranoMex.Tests;

/// <summary>Localization.Instance is process-wide: every test that loads a language sits in this collection.</summary>
[Collection("Localization")]
public class LocalizationTests
{
    /// <summary>
    /// Keys the source reaches without a literal in the T call: the region of each file that names
    /// them (from the start text to the end text).
    /// </summary>
    private static readonly Dictionary<string, (string Start, string End)> IndirectKeySources = new()
    {
        ["MainWindow.xaml.cs"] = ("ErrorCodeToLocaleKey = new()", "};"),
        ["AccountWindow.xaml.cs"] = ("var key =", ";"),
    };

    private static string SrcFolder()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "BranoMex.csproj")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("no src/ above " + AppContext.BaseDirectory);
        return Path.Combine(dir.FullName, "src");
    }

    /// <summary>The first argument of a T call: up to its top-level comma or closing parenthesis.</summary>
    private static string FirstArgument(string text, int start)
    {
        int depth = 0;
        for (int i = start; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '"')
            {
                for (i++; text[i] != '"'; i++) if (text[i] == '\\') i++;
            }
            else if (c == '(') depth++;
            else if (c == ')' && depth-- == 0 || c == ',' && depth == 0) return text[start..i];
        }
        return text[start..];
    }

    /// <summary>Every key the source asks for: literals (also both sides of a ?:) in T calls, and the indirect sources.</summary>
    private static HashSet<string> SourceKeys()
    {
        var keys = new HashSet<string>();
        foreach (var file in Directory.EnumerateFiles(SrcFolder(), "*.cs", SearchOption.AllDirectories)
                     .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")))
        {
            string text = File.ReadAllText(file);
            foreach (Match call in Regex.Matches(text, @"\.T\("))
            {
                var literals = Regex.Matches(FirstArgument(text, call.Index + 3), @"(?:^|[?:])\s*""([^""]+)""");
                // A key held in a variable must come from a source listed above.
                Assert.True(literals.Count > 0 || IndirectKeySources.ContainsKey(Path.GetFileName(file)), $"unread key source in {file}");
                keys.UnionWith(literals.Select(m => m.Groups[1].Value));
            }
            if (IndirectKeySources.TryGetValue(Path.GetFileName(file), out var region))
            {
                int from = text.IndexOf(region.Start, StringComparison.Ordinal);
                string block = text[from..text.IndexOf(region.End, from, StringComparison.Ordinal)];
                keys.UnionWith(Regex.Matches(block, @"(?:(?<![=!<>])=|[?:])\s*""([^""]+)""").Select(m => m.Groups[1].Value));
            }
        }
        return keys;
    }

    private static Dictionary<string, string> Table(string language)
    {
        using var stream = typeof(Localization).Assembly.GetManifestResourceStream($"BranoMex.Strings.{language}.json")!;
        return JsonConvert.DeserializeObject<Dictionary<string, string>>(new StreamReader(stream).ReadToEnd())!;
    }

    private static string[] Placeholders(string text) =>
        Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Distinct().Order().ToArray();

    [Fact]
    public void EachLanguageHoldsEveryKeyTheSourceAsksFor()
    {
        var keys = SourceKeys();
        Assert.Contains("Error_HostBusy", keys);          // reached only through ErrorCodeToLocaleKey
        var english = Table("en");
        Assert.DoesNotContain(keys, k => !english.ContainsKey(k));

        // Czech leaves only the program's bare name to English, and keeps every placeholder.
        var czech = Table("cs");
        Assert.All(keys.Where(k => !czech.ContainsKey(k)), k => Assert.Equal("BranoMex", english[k]));
        Assert.All(czech, e => Assert.Equal(Placeholders(english[e.Key]), Placeholders(e.Value)));
    }

    [Fact]
    public void TFillsArgumentsAndLeavesPlaceholdersForCallersThatFormat()
    {
        var loc = Localization.Instance;
        loc.Load("en");
        Assert.Equal("a.txt: 50 % at 1.5 Mbit/s", loc.T("FileTransfer_Progress", "a.txt", "50", "1.5"));
        Assert.Equal("Plan: {0}", loc.T("Account_TierIs"));
    }

    [Fact]
    public void MissingTextsFallBackToEnglishThenToTheKey()
    {
        var loc = Localization.Instance;
        loc.Load("cs");
        Assert.Equal("Zrušit", loc.T("Cancel"));
        Assert.False(Table("cs").ContainsKey("AppTitle"));
        Assert.Equal("BranoMex", loc.T("AppTitle"));
        Assert.Equal("No_Such_Key", loc.T("No_Such_Key"));

        loc.Load("xx");
        Assert.Equal("Connecting…", loc.T("Status_Connecting"));
    }
}
