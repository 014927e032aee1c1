using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace BranoMex.Services
{
    /// <summary>
    /// AES-256‑GCM record protection for a direct connection, keyed either by an
    /// ephemeral P‑256 ECDH agreement or by a secret both ends already share.
    /// </summary>
    /// <remarks>
    /// Both ends hold the same key. Every nonce starts with the sender's direction
    /// byte, followed by a random per-instance salt and the sender's record counter,
    /// which starts at a random value, so the two directions never seal with the same nonce.
    /// </remarks>
    public sealed class DirectCrypto : IDisposable
    {
        /// <summary>
        /// Standard 96-bit GCM nonce: byte 0 is the direction, bytes 1..3 the salt, bytes 4..11 the
        /// counter.
        /// </summary>
        public const int NonceSize = 12;
        public const int TagSize = 16;
        /// <summary>Bytes a sealed record adds over its payload.</summary>
        public const int Overhead = NonceSize + TagSize;

        /// <summary>
        /// Each call makes a new key pair, and the caller owns and disposes it.
        /// </summary>
        public static ECDiffieHellman NewKeyPair() =>
            ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        /// <summary>
        /// SubjectPublicKeyInfo DER bytes, the format Derive expects from the peer.
        /// </summary>
        public static byte[] ExportPublicKey(ECDiffieHellman ecdh) =>
            ecdh.PublicKey.ExportSubjectPublicKeyInfo();

        /// <summary>
        /// Completes the ECDH agreement with the peer's public key and derives the
        /// traffic key from it. Returns null if the peer's key cannot be used.
        /// </summary>
        public static DirectCrypto Derive(
            ECDiffieHellman mine, byte[] peerPublicKeySpki, byte sendDirection,
            byte[]? salt = null)
        {
            // Any parse or agreement failure means the peer's "public key" wasn't a
            // valid P-256 point; the caller gets null.
            try
            {
                using var peer = ECDiffieHellman.Create();
                peer.ImportSubjectPublicKeyInfo(peerPublicKeySpki, out _);
                var shared = mine.DeriveRawSecretAgreement(peer.PublicKey);
                // The info string is v1 without a salt and v2 with one, so both ends must pass the
                // same salt or their keys differ.
                var key = HKDF.DeriveKey(HashAlgorithmName.SHA256,
                    shared, outputLength: 32, salt: salt,
                    info: Encoding.ASCII.GetBytes(salt == null ? "branomex-direct-v1" : "branomex-direct-v2"));
                // Wipe the raw agreement, and then the key, as soon as the ciphers have been built
                // from them.
                CryptographicOperations.ZeroMemory(shared);
                var crypto = new DirectCrypto(key, sendDirection);
                CryptographicOperations.ZeroMemory(key);
                return crypto;
            }
            catch { return null; }
        }

        /// <summary>
        /// Derives the traffic key from a secret both ends already share, using the
        /// given HKDF info string.
        /// </summary>
        public static DirectCrypto FromSharedSecret(byte[] secret, byte sendDirection, string info)
        {
            // Both ends must use the same secret and info string, or every record fails
            // authentication.
            var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret,
                outputLength: 32, salt: null, info: Encoding.ASCII.GetBytes(info));
            var dc = new DirectCrypto(key, sendDirection);
            CryptographicOperations.ZeroMemory(key);
            return dc;
        }

        private readonly AesGcm _sealAes;   // used for records we send
        private readonly AesGcm _openAes;   // used for records the peer sends
        private readonly byte _direction;

        private readonly object _sealLock = new();
        private long _counter;              // sender: strictly increasing; nonce bytes 4..11
        private readonly byte[] _salt;      // nonce bytes 1..3 — fixed for this instance's lifetime
        private byte[]? _peerSalt;          // nonce bytes 1..3 of the first record opened
        private bool _disposed;

        private DirectCrypto(byte[] key, byte direction)
        {
            // Seal and Open each get their own cipher because they run under different locks and
            // must never share one object.
            _sealAes = new AesGcm(key, TagSize);
            _openAes = new AesGcm(key, TagSize);
            _direction = direction;
            // The salt and the counter's start are random per instance (86 bits together), so a
            // new instance on the same key does not repeat an earlier one's nonces. The start is
            // below 2^62, so the counter never turns negative.
            _salt = new byte[3];
            RandomNumberGenerator.Fill(_salt);
            _counter = BinaryPrimitives.ReadInt64LittleEndian(RandomNumberGenerator.GetBytes(8)) >>> 2;
        }

        /// <summary>
        /// Seals one message into a single self-contained record:
        /// [nonce:12][tag:16][ciphertext]. The nonce travels inside the record
        /// because the receiver needs it to open it.
        /// </summary>
        public byte[] Seal(ReadOnlySpan<byte> plaintext)
        {
            Span<byte> nonce = stackalloc byte[NonceSize];
            nonce[0] = _direction;
            _salt.CopyTo(nonce.Slice(1, 3));
            // Allocating outside the lock keeps the critical section short.
            var record = new byte[Overhead + plaintext.Length];

            // Counter and encryption both happen under the lock, so Dispose cannot
            // race an Encrypt and concurrent callers never share the cipher.
            lock (_sealLock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // Post-increment, so the first record uses the random start. Open rejects negative
                // counters.
                BinaryPrimitives.WriteInt64LittleEndian(nonce.Slice(4, 8), _counter++);

                nonce.CopyTo(record.AsSpan(0, NonceSize));
                _sealAes.Encrypt(
                    nonce,
                    plaintext,
                    record.AsSpan(Overhead),                  // ciphertext — same length as plaintext
                    record.AsSpan(NonceSize, TagSize));       // tag
            }
            return record;
        }

        // Replay window over received counters: a counter is accepted once, and
        // anything below the window floor or already seen is rejected.
        private readonly object _openLock = new();
        private long _highestOpened = -1;
        private const int ReplayWindow = 1024;
        private readonly ulong[] _seen = new ulong[ReplayWindow / 64];

        /// <summary>
        /// Opens one record; returns null on anything malformed, unauthentic or replayed.
        /// </summary>
        public byte[]? Open(ReadOnlySpan<byte> record)
        {
            if (record.Length < Overhead) return null;
            var nonce = record.Slice(0, NonceSize);
            var tag = record.Slice(NonceSize, TagSize);
            var cipher = record.Slice(Overhead);

            // A record carrying our own direction byte is a reflection of our own traffic.
            if (nonce[0] == _direction) return null;

            // The counter is part of the nonce, so tampering with it fails authentication.
            long counter = BinaryPrimitives.ReadInt64LittleEndian(nonce.Slice(4, 8));
            // Seal starts below 2^62 and only increases, so it never produces a negative counter.
            if (counter < 0) return null;

            var plain = new byte[cipher.Length];

            // A replayed record still authenticates, so freshness is checked separately.
            lock (_openLock)
            {
                if (_disposed) return null;
                // The first authentic record pins the peer's salt, so records of another instance
                // on the same key, such as an earlier session's, are refused.
                if (_peerSalt != null && !nonce.Slice(1, 3).SequenceEqual(_peerSalt)) return null;
                // Freshness is checked before decrypting but marked only after the tag verifies,
                // so a forged record cannot use up a counter.
                if (!ReplayFresh(counter)) return null;
                try { _openAes.Decrypt(nonce, cipher, tag, plain); }
                catch (CryptographicException) { return null; }
                MarkSeen(counter);
                _peerSalt ??= nonce.Slice(1, 3).ToArray();
            }
            return plain;
        }

        private bool ReplayFresh(long counter)
        {
            if (counter > _highestOpened) return true;
            // For example, with 5000 the highest opened, any counter of 3976 or below is rejected.
            if (_highestOpened - counter >= ReplayWindow) return false; // fell off the window floor
            // Counters 1024 apart share one bit. The floor check above ensures the bit holds this
            // counter's state.
            long i = counter % ReplayWindow;
            return (_seen[i / 64] & (1UL << (int)(i % 64))) == 0;
        }

        private void MarkSeen(long counter)
        {
            if (counter > _highestOpened)
            {
                // Slide the window forward: clear the bits that now wrap around
                // to hold the newly-covered counters.
                long from = _highestOpened + 1, to = counter;
                // At most 1024 bits need clearing, and any larger jump clears the whole window.
                for (long c = from, n = Math.Min(to - from, ReplayWindow); n-- > 0; c++)
                {
                    long i = c % ReplayWindow;
                    _seen[i / 64] &= ~(1UL << (int)(i % 64));
                }
                _highestOpened = counter;
            }
            long j = counter % ReplayWindow;
            _seen[j / 64] |= 1UL << (int)(j % 64);
        }

        public void Dispose()
        {
            // Holding both locks means no Seal or Open can be using a cipher while it is disposed.
            lock (_sealLock)
            {
                lock (_openLock)
                {
                    // A second Dispose does nothing.
                    if (_disposed) return;
                    _disposed = true;
                    _sealAes.Dispose();
                    _openAes.Dispose();
                }
            }
        }
    }
}
