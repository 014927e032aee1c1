namespace BranoMex.Services;

/// <summary>
/// Rates a permanent password by its length and the kinds of characters it mixes.
/// </summary>
public static class PasswordStrength
{
    /// <summary>The rating shown next to the strength bar.</summary>
    public enum Level { Weak, Fair, Good, Strong }

    /// <summary>
    /// Score 0 to 4: 0 below 8 characters (too short to save); otherwise 1, plus one each for
    /// 12 or more characters, three or more character classes (lower case, upper case, digits,
    /// others), and all four classes. Scores 0 and 1 are Weak, 2 Fair, 3 Good, 4 Strong.
    /// </summary>
    public static (int score, Level level) Score(string password)
    {
        int score = 0;
        if (password.Length >= 8)
        {
            int classes = (password.Any(char.IsLower) ? 1 : 0) + (password.Any(char.IsUpper) ? 1 : 0)
                + (password.Any(char.IsDigit) ? 1 : 0) + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
            score = 1 + (password.Length >= 12 ? 1 : 0) + (classes >= 3 ? 1 : 0) + (classes == 4 ? 1 : 0);
        }
        var level = score switch
        {
            <= 1 => Level.Weak,
            2 => Level.Fair,
            3 => Level.Good,
            _ => Level.Strong,
        };
        return (score, level);
    }
}
