using System.Security.Cryptography;
using System.Text;

namespace BranoMex.Services;

/// <summary>
/// Keeps small secrets (the account refresh token) in the settings file, encrypted with DPAPI
/// for the current Windows user.
/// </summary>
public static class SecureStore
{
    /// <summary>The text encrypted for the current user, as base64.</summary>
    public static string Protect(string text) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));

    /// <summary>
    /// The text that Protect encrypted, or null when the input is empty, not base64, or cannot
    /// be decrypted by this user on this machine.
    /// </summary>
    public static string? Unprotect(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }
}
