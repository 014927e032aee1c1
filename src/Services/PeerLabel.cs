using System.Globalization;
using System.Text;

namespace BranoMex.Services;

/// <summary>
/// Makes a name that the other side supplied safe to show in the UI.
/// </summary>
public static class PeerLabel
{
    private const int MaxLength = 64;

    /// <summary>
    /// Drops control and format characters (the latter include the bidirectional overrides,
    /// embeddings and isolates that could reorder the text around the name), trims, and caps
    /// the length. Null gives an empty string.
    /// </summary>
    public static string Sanitize(string? name)
    {
        if (name == null)
        {
            return string.Empty;
        }
        var sb = new StringBuilder(name.Length);
        foreach (char c in name)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(c);
            if (category != UnicodeCategory.Control && category != UnicodeCategory.Format)
            {
                sb.Append(c);
            }
        }
        string text = sb.ToString().Trim();
        if (text.Length > MaxLength)
        {
            // A surrogate pair is not cut in half.
            int length = char.IsHighSurrogate(text[MaxLength - 1]) ? MaxLength - 1 : MaxLength;
            text = text.Substring(0, length).TrimEnd();
        }
        return text;
    }
}
