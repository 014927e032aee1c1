using BranoMex.Services;

namespace BranoMex.Tests;

public class DirectCryptoTests
{
    private static (DirectCrypto host, DirectCrypto viewer) EcdhPair()
    {
        using var a = DirectCrypto.NewKeyPair();
        using var b = DirectCrypto.NewKeyPair();
        // Each side pairs its private key with the other's public key. The final 1 or 0 sets the
        // host or viewer role.
        return (DirectCrypto.Derive(a, DirectCrypto.ExportPublicKey(b), 1),
                DirectCrypto.Derive(b, DirectCrypto.ExportPublicKey(a), 0));
    }

    private static (DirectCrypto host, DirectCrypto viewer) SharedSecretPair()
    {
        var secret = new byte[32];
        Random.Shared.NextBytes(secret);
        return (DirectCrypto.FromSharedSecret(secret, 1, "test"), DirectCrypto.FromSharedSecret(secret, 0, "test"));
    }

    /// <summary>
    /// Each theory runs once with ECDH-derived keys and once with keys taken from one shared
    /// secret.
    /// </summary>
    public static TheoryData<string> Pairs => new() { "ecdh", "shared" };

    private static (DirectCrypto, DirectCrypto) Make(string kind) => kind == "ecdh" ? EcdhPair() : SharedSecretPair();

    [Fact]
    public void SealedRecordOpensOnTheOtherSideInBothDirections()
    {
        var (host, viewer) = EcdhPair();
        Assert.Equal(new byte[] { 1, 2, 3 }, viewer.Open(host.Seal(new byte[] { 1, 2, 3 })));
        Assert.Equal(new byte[] { 4, 5 }, host.Open(viewer.Seal(new byte[] { 4, 5 })));
    }

    [Theory]
    [MemberData(nameof(Pairs))]
    public void ReplayedReflectedTamperedAndShortRecordsAreRefused(string kind)
    {
        var (host, viewer) = Make(kind);
        var record = host.Seal(new byte[] { 9, 9, 9 });
        Assert.NotNull(viewer.Open(record));
        Assert.Null(viewer.Open(record));
        // The host refuses a record it sealed itself, so a record reflected back to its sender
        // never opens.
        Assert.Null(host.Open(host.Seal(new byte[] { 1 })));
        var flipped = host.Seal(new byte[] { 7, 7 });
        // One flipped bit in the last byte must make authentication fail.
        flipped[^1] ^= 0x01;
        Assert.Null(viewer.Open(flipped));
        // Input one byte shorter than Overhead is refused.
        Assert.Null(viewer.Open(new byte[DirectCrypto.Overhead - 1]));
    }

    [Fact]
    public void SessionsFromOneSecretNeitherRepeatNoncesNorTakeEachOthersRecords()
    {
        var secret = new byte[32];
        Random.Shared.NextBytes(secret);
        // 20,000 sessions: with only the 3-byte salt to tell them apart, two would share a nonce.
        var nonces = new HashSet<string>();
        for (int i = 0; i < 20000; i++)
        {
            using var session = DirectCrypto.FromSharedSecret(secret, 1, "test");
            // The first NonceSize bytes of a record are its nonce. Every new session from the same
            // secret must start with a nonce no earlier session used.
            Assert.True(nonces.Add(Convert.ToHexString(session.Seal(new byte[1]), 0, DirectCrypto.NonceSize)));
        }

        var earlier = DirectCrypto.FromSharedSecret(secret, 1, "test");
        var captured = new[] { earlier.Seal(new byte[] { 1 }), earlier.Seal(new byte[] { 2 }) };
        var host = DirectCrypto.FromSharedSecret(secret, 1, "test");
        var viewer = DirectCrypto.FromSharedSecret(secret, 0, "test");
        Assert.NotNull(viewer.Open(host.Seal(new byte[] { 3 })));
        // Records sealed by an earlier session on the same secret must not open in a later one.
        Assert.All(captured, record => Assert.Null(viewer.Open(record)));
    }
}
