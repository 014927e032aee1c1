using BranoMex.Services;

namespace BranoMex.Tests;

public class PasswordTests
{
    [Fact]
    public void ViewerDerivesTheHostsPermanentSecretOnlyFromTheRightPassword()
    {
        string stored = PasswordHasher.Hash("correct horse");
        // The stored hash yields the parameters a viewer is given and the secret the host keeps.
        // Only the right password turns those parameters into the same secret.
        string? info = PasswordHasher.PakeParamsFromStored(stored);
        string? secret = PasswordHasher.PakeSecretFromStored(stored);
        Assert.NotNull(secret);
        Assert.Equal(secret, PasswordHasher.DerivePakeSecret("correct horse", info));
        Assert.NotEqual(secret, PasswordHasher.DerivePakeSecret("correct horsE", info));
        Assert.Null(PasswordHasher.DerivePakeSecret("correct horse", null));
        // A parameter string in an unknown scheme gives null.
        Assert.Null(PasswordHasher.DerivePakeSecret("correct horse", "md5$1$AAAA"));
        Assert.Null(PasswordHasher.PakeSecretFromStored(""));
        Assert.Null(PasswordHasher.PakeParamsFromStored(""));
    }

    [Fact]
    public void VerifyAcceptsOnlyTheRightPasswordAndAWellFormedStoredValue()
    {
        string stored = PasswordHasher.Hash("s3cret-pass");
        Assert.True(PasswordHasher.Verify("s3cret-pass", stored));
        Assert.False(PasswordHasher.Verify("s3cret-pasS", stored));
        Assert.False(PasswordHasher.Verify("s3cret-pass", ""));
        // A non-numeric iteration field makes Verify return false.
        Assert.False(PasswordHasher.Verify("s3cret-pass", "pbkdf2-sha256$x$AAAA$AAAA"));
    }

    [Theory]
    [InlineData("abcdefg", 0, PasswordStrength.Level.Weak)]
    [InlineData("abcdefgh", 1, PasswordStrength.Level.Weak)]
    [InlineData("abcdefghijkl", 2, PasswordStrength.Level.Fair)]
    [InlineData("Abcdefgh1234", 3, PasswordStrength.Level.Good)]
    [InlineData("Abcdefgh123!", 4, PasswordStrength.Level.Strong)]
    public void StrengthLevelEdges(string password, int score, PasswordStrength.Level level)
    {
        // Going from 7 to 8 characters scores 1 and 12 characters score 2. Mixing case and digits
        // gives 3, and a symbol gives 4.
        Assert.Equal((score, level), PasswordStrength.Score(password));
    }

    [Fact]
    public void AlphanumericCodeHasOnlyUpperCaseLettersAndDigits()
    {
        string code = SecureRandom.AlphanumericCode(200);
        Assert.Equal(200, code.Length);
        Assert.All(code, c => Assert.True(c is >= 'A' and <= 'Z' or >= '0' and <= '9'));
    }

    [Fact]
    public void PeerLabelDropsControlAndBidiCharactersTrimsAndCaps()
    {
        // The right-to-left override, the bell and the line break are dropped, not replaced, and
        // the ends are trimmed.
        Assert.Equal("Eve evil.exe", PeerLabel.Sanitize("  Eve\r\n evil\u202E.exe\u0007 "));
        // Longer labels are cut to 64 characters.
        Assert.Equal(64, PeerLabel.Sanitize(new string('a', 500)).Length);
        Assert.Equal("", PeerLabel.Sanitize(null));
    }
}
