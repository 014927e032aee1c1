namespace BranoMex.Services;

/// <summary>
/// Turns the key that a confirmed J-PAKE run gives both sides into their end-to-end record
/// protection.
/// </summary>
public static class SessionKeys
{
    private const string Info = "branomex-e2e-v1";

    /// <summary>
    /// The DirectCrypto for one side of a session. Both sides pass the same key; the host seals
    /// with direction 1 and the viewer with direction 0, so their nonces never meet.
    /// </summary>
    public static DirectCrypto Create(byte[] key, bool isHost) =>
        DirectCrypto.FromSharedSecret(key, isHost ? (byte)1 : (byte)0, Info);
}
