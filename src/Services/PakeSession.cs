using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace BranoMex.Services;

/// <summary>
/// One J-PAKE run (RFC 8236) between host and viewer over a shared low-entropy secret, with
/// Schnorr zero-knowledge proofs (RFC 8235) and a key-confirmation round 3.
/// </summary>
/// <remarks>
/// The group is the 2048-bit MODP group of RFC 3526: p is a safe prime, q = (p - 1) / 2, and
/// g = 2 generates the subgroup of order q (p is 7 mod 8, so 2 is a quadratic residue).
/// Payloads are base64 numbers joined by '.'. A failed proof or confirmation throws
/// CryptographicException, a malformed payload FormatException, and a call out of the role's
/// order InvalidOperationException; a session that has thrown is not used again.
/// </remarks>
public sealed class PakeSession
{
    private static readonly BigInteger P = BigInteger.Parse(
        "00FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
        "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
        "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F" +
        "83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
        "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA0510" +
        "15728E5A8AACAA68FFFFFFFFFFFFFFFF", NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    private static readonly BigInteger Q = (P - 1) / 2;
    private static readonly BigInteger G = 2;
    private const int ElementSize = 256; // bytes of p

    // The calls each role makes, in MainWindow's order.
    private static readonly string[] HostOrder = { "C1", "R1", "C2", "R2", "C3", "R3" };
    private static readonly string[] ViewerOrder = { "R1", "C1", "R2", "C2", "C3", "R3" };

    private readonly string[] _order;
    private int _step;
    private readonly string _me;
    private readonly string _peer;
    private readonly BigInteger _s;
    private readonly BigInteger _x1, _x2, _gx1, _gx2;
    private BigInteger _gx3, _gx4;
    private byte[]? _key;
    private byte[]? _confirmKey;
    private bool _confirmed;

    private PakeSession(string secret, bool isHost)
    {
        _order = isHost ? HostOrder : ViewerOrder;
        _me = isHost ? "host" : "viewer";
        _peer = isHost ? "viewer" : "host";
        // The secret as a number below q: a SHA-256 value is far below it (and zero only by a
        // 2^-256 chance).
        _s = FromBytes(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
        _x1 = RandomExponent();
        _x2 = RandomExponent();
        _gx1 = BigInteger.ModPow(G, _x1, P);
        _gx2 = BigInteger.ModPow(G, _x2, P);
    }

    /// <summary>The host's side of a run over the given secret.</summary>
    public static PakeSession CreateForHost(string secret) => new(secret, true);

    /// <summary>The viewer's side of a run over the given secret.</summary>
    public static PakeSession CreateForViewer(string secret) => new(secret, false);

    /// <summary>
    /// The 32-byte session key, available once ReceiveRound3 has confirmed that the peer holds
    /// the same key.
    /// </summary>
    public byte[] DerivedKeyMaterial =>
        _confirmed ? _key! : throw new InvalidOperationException("the key is not confirmed");

    /// <summary>Round 1: g^x1 and g^x2, each with a proof of knowing its exponent.</summary>
    public string CreateRound1()
    {
        Step("C1");
        return Join(Prove(G, _x1, _gx1).Prepend(_gx1).Concat(Prove(G, _x2, _gx2).Prepend(_gx2)));
    }

    /// <summary>Checks the peer's round 1: g^x3 and g^x4 with their proofs.</summary>
    public void ReceiveRound1(string payload)
    {
        Step("R1");
        var v = Split(payload, 6);
        Verify(G, v[0], v[1], v[2]);
        Verify(G, v[3], v[4], v[5]);
        _gx3 = v[0];
        _gx4 = v[3];
    }

    /// <summary>
    /// Round 2: A = (g^(x1 + x3 + x4))^(x2 * s), with a proof of knowing x2 * s for that
    /// generator.
    /// </summary>
    public string CreateRound2()
    {
        Step("C2");
        var generator = _gx1 * _gx3 % P * _gx4 % P;
        var exponent = _x2 * _s % Q;
        var a = BigInteger.ModPow(generator, exponent, P);
        return Join(Prove(generator, exponent, a).Prepend(a));
    }

    /// <summary>
    /// Checks the peer's round 2, B = (g^(x1 + x2 + x3))^(x4 * s), and computes the shared
    /// value K = (B / g^(x2 * x4 * s))^x2 = g^((x1 + x3) * x2 * x4 * s), from which the session
    /// and confirmation keys are derived.
    /// </summary>
    public void ReceiveRound2(string payload)
    {
        Step("R2");
        var v = Split(payload, 3);
        Verify(_gx1 * _gx2 % P * _gx3 % P, v[0], v[1], v[2]);
        // g^(-x2 * x4 * s) is g^(x4 * (q - x2 * s)), since g^x4 lies in the subgroup of order q.
        var divisor = BigInteger.ModPow(_gx4, Q - _x2 * _s % Q, P);
        var k = BigInteger.ModPow(v[0] * divisor % P, _x2, P);
        byte[] kBytes = ToBytes(k);
        _key = HKDF.DeriveKey(HashAlgorithmName.SHA256, kBytes, 32, info: Encoding.ASCII.GetBytes("branomex-jpake-key"));
        _confirmKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, kBytes, 32, info: Encoding.ASCII.GetBytes("branomex-jpake-confirm"));
        CryptographicOperations.ZeroMemory(kBytes);
    }

    /// <summary>
    /// Round 3: this side's key-confirmation tag, an HMAC under the confirmation key over both
    /// identities and the round-1 values (RFC 8236, section 5).
    /// </summary>
    public string CreateRound3()
    {
        Step("C3");
        return Convert.ToBase64String(ConfirmationTag(_me, _peer, _gx1, _gx2, _gx3, _gx4));
    }

    /// <summary>Checks the peer's tag; on a match the key is confirmed.</summary>
    public void ReceiveRound3(string payload)
    {
        Step("R3");
        byte[] expected = ConfirmationTag(_peer, _me, _gx3, _gx4, _gx1, _gx2);
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(payload), expected))
        {
            throw new CryptographicException("key confirmation failed");
        }
        _confirmed = true;
    }

    private void Step(string call)
    {
        if (_step >= _order.Length || _order[_step] != call)
        {
            throw new InvalidOperationException("J-PAKE call out of order: " + call);
        }
        _step++;
    }

    /// <summary>Schnorr proof of x for X = generator^x: V = generator^v and r = v - x * c.</summary>
    private BigInteger[] Prove(BigInteger generator, BigInteger x, BigInteger publicValue)
    {
        var v = RandomExponent();
        var commitment = BigInteger.ModPow(generator, v, P);
        var c = Challenge(generator, commitment, publicValue, _me);
        var r = (v - x * c) % Q;
        return new[] { commitment, r.Sign < 0 ? r + Q : r };
    }

    /// <summary>
    /// Checks the peer's proof: X must be a member of the order-q subgroup other than 1, and
    /// generator^r * X^c must equal V.
    /// </summary>
    private void Verify(BigInteger generator, BigInteger publicValue, BigInteger commitment, BigInteger r)
    {
        if (publicValue <= BigInteger.One || publicValue >= P || !BigInteger.ModPow(publicValue, Q, P).IsOne)
        {
            throw new CryptographicException("J-PAKE value outside the group");
        }
        var c = Challenge(generator, commitment, publicValue, _peer);
        if (BigInteger.ModPow(generator, r, P) * BigInteger.ModPow(publicValue, c, P) % P != commitment)
        {
            throw new CryptographicException("J-PAKE proof failed");
        }
    }

    /// <summary>c = SHA-256(generator, V, X, signer), each field length-prefixed.</summary>
    private static BigInteger Challenge(BigInteger generator, BigInteger commitment, BigInteger publicValue, string signer)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        AppendField(hash, ToBytes(generator));
        AppendField(hash, ToBytes(commitment));
        AppendField(hash, ToBytes(publicValue));
        AppendField(hash, Encoding.UTF8.GetBytes(signer));
        return FromBytes(hash.GetHashAndReset());
    }

    /// <summary>HMAC-SHA256("KC_1_U", sender, receiver, the sender's g^x values, then the receiver's).</summary>
    private byte[] ConfirmationTag(string sender, string receiver, BigInteger a1, BigInteger a2, BigInteger b1, BigInteger b2)
    {
        // The role's order puts both round-3 calls after ReceiveRound2, which sets the key.
        using var mac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, _confirmKey!);
        AppendField(mac, Encoding.ASCII.GetBytes("KC_1_U"));
        AppendField(mac, Encoding.UTF8.GetBytes(sender));
        AppendField(mac, Encoding.UTF8.GetBytes(receiver));
        foreach (var value in new[] { a1, a2, b1, b2 })
        {
            AppendField(mac, ToBytes(value));
        }
        return mac.GetHashAndReset();
    }

    private static void AppendField(IncrementalHash hash, byte[] field)
    {
        hash.AppendData(BitConverter.GetBytes(field.Length));
        hash.AppendData(field);
    }

    /// <summary>Uniform in [1, q - 1] (64 extra random bits make the modulo bias negligible).</summary>
    private static BigInteger RandomExponent() =>
        FromBytes(RandomNumberGenerator.GetBytes(ElementSize + 8)) % (Q - 1) + 1;

    private static BigInteger FromBytes(byte[] bytes) => new(bytes, isUnsigned: true, isBigEndian: true);

    /// <summary>A group element as fixed-length big-endian bytes.</summary>
    private static byte[] ToBytes(BigInteger value)
    {
        byte[] raw = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        if (raw.Length >= ElementSize)
        {
            return raw;
        }
        var padded = new byte[ElementSize];
        raw.CopyTo(padded, ElementSize - raw.Length);
        return padded;
    }

    private static string Join(IEnumerable<BigInteger> values) =>
        string.Join('.', values.Select(v => Convert.ToBase64String(v.ToByteArray(isUnsigned: true, isBigEndian: true))));

    private static BigInteger[] Split(string payload, int count)
    {
        string[] parts = payload.Split('.');
        if (parts.Length != count)
        {
            throw new FormatException("J-PAKE payload has " + parts.Length + " fields, expected " + count);
        }
        return parts.Select(p => FromBytes(Convert.FromBase64String(p))).ToArray();
    }
}
