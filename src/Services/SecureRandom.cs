using System.Security.Cryptography;

namespace BranoMex.Services;

/// <summary>
/// Random codes from the operating system's cryptographic generator.
/// </summary>
public static class SecureRandom
{
    // Upper-case only: the viewer upper-cases a typed temporary password, and the host compares
    // against its own code as it is.
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    /// <summary>A code of the given length made of upper-case letters and digits.</summary>
    public static string AlphanumericCode(int length) => RandomNumberGenerator.GetString(Alphabet, length);
}
