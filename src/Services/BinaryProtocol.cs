using System;
using System.Buffers.Binary;

namespace BranoMex.Services
{
    public static class BinaryProtocol
    {
        /// <summary>
        /// Layout: byte 0 is the kind, byte 1 the version, bytes 2–3 are zero, bytes 4–7 hold a and
        /// bytes 8–11 hold b, both little-endian.
        /// </summary>
        public const int HeaderSize = 12;
        public const byte Version = 1;

        public enum Kind : byte
        {
            /// <summary>A full JPEG frame.</summary>
            Frame = 1,
            /// <summary>PCM audio. a = sample rate (Hz), b = reserved.</summary>
            Audio = 2,
            /// <summary>A changed-tile JPEG patch.</summary>
            FramePatch = 3,
            /// <summary>H.264 stream configuration.</summary>
            H264Config = 4,
            /// <summary>An H.264 keyframe.</summary>
            H264Key = 5,
            /// <summary>A predicted H.264 frame.</summary>
            H264Delta = 6,
            /// <summary>Opus-compressed audio. a = sample rate (Hz), b = reserved.
            /// Each binary message carries one complete Opus frame.</summary>
            OpusAudio = 7,
        }

        /// <summary>
        /// The destination must be at least HeaderSize bytes; the payload starts at offset 12.
        /// </summary>
        public static void WriteHeader(Span<byte> destination, Kind kind, int a, int b)
        {
            destination[0] = (byte)kind;
            destination[1] = Version;
            destination[2] = 0;
            destination[3] = 0;
            BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(4, 4), a);
            BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(8, 4), b);
        }

        public static bool TryReadHeader(ReadOnlySpan<byte> message, out Kind kind, out int a, out int b)
        {
            // The out values are zero whenever false is returned.
            kind = 0; a = 0; b = 0;
            if (message.Length < HeaderSize) return false;
            // Reject messages from a peer speaking another protocol version.
            if (message[1] != Version) return false;
            kind = (Kind)message[0];
            // Unknown kinds are rejected, so every new Kind must also be listed here.
            if (kind != Kind.Frame && kind != Kind.Audio
                && kind != Kind.FramePatch
                && kind != Kind.H264Config && kind != Kind.H264Key && kind != Kind.H264Delta
                && kind != Kind.OpusAudio) return false;
            a = BinaryPrimitives.ReadInt32LittleEndian(message.Slice(4, 4));
            b = BinaryPrimitives.ReadInt32LittleEndian(message.Slice(8, 4));
            return true;
        }
    }
}
