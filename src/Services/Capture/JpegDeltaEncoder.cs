using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace BranoMex.Services.Capture;

/// <summary>
/// 64 px tile-grid delta encoder over per-frame BGRA pixel buffers; produces
/// either a full JPEG keyframe packet or a patch packet of JPEG-encoded dirty
/// rects. <see cref="SourceBitmap"/> supplies the image that is JPEG-encoded,
/// while the frame's pixel buffer drives the dirty-tile comparison. The returned
/// packet is ArrayPool-rented.
/// </summary>
public sealed class JpegDeltaEncoder : IFrameEncoder
{
    private const int TileSize = 64;
    /// <summary>
    /// Adaptive promotion: past this dirty fraction, one keyframe packet is
    /// cheaper than a patch packet carrying the same region.
    /// </summary>
    private const double KeyframeDirtyFraction = 0.6;

    /// <summary>Bitmap holding the current frame's image; must be set before <see cref="Encode"/>.</summary>
    public Bitmap SourceBitmap { get; set; }

    /// <summary>(settings ms, encode ms) of the latest Encode call.</summary>
    public (double, double) LastFrameTiming { get; private set; }

    public bool NeedsRawPixels => true;

    /// <summary>
    /// Reused for every JPEG; SetLength(0) empties it while keeping its capacity.
    /// </summary>
    private readonly MemoryStream _stream = new();
    // Cached quality setting: EncoderParameters is rebuilt only when the quality changes.
    private EncoderParameters _encoderParams;
    private long _currentQuality = -1;
    /// <summary>
    /// Null when GDI+ has no JPEG encoder; SaveJpeg then uses the default quality.
    /// </summary>
    private static readonly ImageCodecInfo _jpegCodec = GetJpegCodec();

    /// <summary>
    /// Previous-frame pixel buffer (<see cref="CapturedFrame.Pixels"/>'s 4-byte-per-pixel
    /// BGRA layout). Grown to fit <see cref="CapturedFrame.Pixels"/> and refreshed after
    /// each delta-path encode.
    /// </summary>
    private byte[] _prevPixels;
    /// <summary>
    /// Whether <see cref="_prevPixels"/> holds a real previous frame yet — false
    /// initially, after a <see cref="Reset"/> and after a non-delta keyframe, forcing
    /// a keyframe for the next frame.
    /// </summary>
    private bool _prevValid;

    /// <summary>
    /// Forces the next delta-path frame to be sent as a keyframe.
    /// </summary>
    public void Reset() => _prevValid = false;

    public byte[] Encode(in CapturedFrame frame, in EncodeRequest request, out int length, out bool wasKeyframe)
    {
        var bitmap = SourceBitmap ?? throw new InvalidOperationException("JpegDeltaEncoder.SourceBitmap must be set before Encode.");
        var sw = Stopwatch.StartNew();
        int width = frame.Width;
        int height = frame.Height;

        EnsureEncoderParams(request.Quality);
        double timingSettingsMs = sw.Elapsed.TotalMilliseconds;

        // Full-frame mode: the previous-frame buffer is neither read nor refreshed, and the first
        // delta frame afterwards is a keyframe.
        if (!request.AllowDelta)
        {
            var keyframePacket = BuildKeyframePacket(bitmap, width, height, out length);
            _prevValid = false;
            wasKeyframe = true;
            LastFrameTiming = (timingSettingsMs, sw.Elapsed.TotalMilliseconds - timingSettingsMs);
            return keyframePacket;
        }

        // A resize or a missing previous frame skips diffing, since the stored pixels can't be
        // compared.
        bool forceKey = request.ForceKeyframe || frame.WasResize || !_prevValid;
        var currentPixels = frame.Pixels ?? throw new InvalidOperationException("frame.Pixels must be populated (EnsurePixels) before Encode.");

        int stride = width * 4;
        // The buffer only grows; a smaller frame is compared against the first bytes of a larger
        // buffer.
        EnsurePrevBuffer(currentPixels.Length);
        if (!forceKey)
        {
            List<Rectangle> rects;
            int dirtyCount, totalCount;
            if (frame.DirtyRectsValid && frame.DirtyRects is not null)
            {
                // Use the capture's own dirty rects (clamped to the frame) instead of
                // diffing, and express their coverage as a percentage of the frame.
                rects = new List<Rectangle>(frame.DirtyRects.Count);
                foreach (var r in frame.DirtyRects)
                {
                    var clamped = Rectangle.Intersect(r, new Rectangle(0, 0, width, height));
                    // Rects wholly outside the frame are dropped.
                    if (clamped.Width <= 0 || clamped.Height <= 0) continue;
                    rects.Add(clamped);
                }

                long patchCoveredPixels = 0;
                foreach (var r in rects)
                    patchCoveredPixels += (long)r.Width * r.Height;
                totalCount = 100;
                // Overlapping rects count twice; the clamp caps the result at 100. Example:
                // 1,000,000 of 2,073,600 pixels gives 48, so a patch is sent. No rects gives 0 and
                // a patch with zero rects.
                dirtyCount = (int)Math.Clamp(patchCoveredPixels * 100 / Math.Max(1L, (long)width * height), 0, 100);
            }
            else
            {
                rects = ComputeDirtyRects(_prevPixels, currentPixels, stride, width, height, out dirtyCount, out totalCount);
            }
            // A zero-size frame has no tiles and takes the keyframe path.
            if (totalCount != 0 && dirtyCount <= totalCount * KeyframeDirtyFraction)
            {
                var patchPacket = BuildPatchPacket(bitmap, rects, width, height, out length);
                // The patch path also refreshes the previous frame so the next diff runs against
                // this one.
                CopyToPrev(currentPixels);
                wasKeyframe = false;
                LastFrameTiming = (timingSettingsMs, sw.Elapsed.TotalMilliseconds - timingSettingsMs);
                return patchPacket;
            }
        }

        var keyPacket = BuildKeyframePacket(bitmap, width, height, out length);
        // A keyframe also becomes the new diff base and sets _prevValid.
        CopyToPrev(currentPixels);
        wasKeyframe = true;
        LastFrameTiming = (timingSettingsMs, sw.Elapsed.TotalMilliseconds - timingSettingsMs);
        return keyPacket;
    }

    private void EnsurePrevBuffer(int needed)
    {
        if (_prevPixels is null || _prevPixels.Length < needed)
            _prevPixels = new byte[needed];
    }

    private void EnsureEncoderParams(long quality)
    {
        if (_encoderParams is null || _currentQuality != quality)
        {
            // The old parameters are disposed before being replaced.
            _encoderParams?.Dispose();
            _encoderParams = new EncoderParameters(1);
            _encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, quality);
            _currentQuality = quality;
        }
    }

    /// <summary>
    /// Compares <paramref name="cur"/> against <paramref name="prev"/> over a grid of
    /// <see cref="TileSize"/>x<see cref="TileSize"/> tiles and returns the dirty
    /// rectangles. <paramref name="dirtyTiles"/> counts tiles that actually contain
    /// a pixel difference; <paramref name="totalTiles"/> counts every tile in the grid,
    /// so the caller can compare dirtyTiles/totalTiles directly.
    /// Adjacent differing tiles in the same row are merged into one rectangle.
    /// </summary>
    private static List<Rectangle> ComputeDirtyRects(byte[] prev, byte[] cur, int stride, int w, int h, out int dirtyTiles, out int totalTiles)
    {
        var rects = new List<Rectangle>();
        dirtyTiles = 0;
        // Rounds up: width 200 gives 4 tiles across, the last covering columns 192–199.
        int tilesX = (w + TileSize - 1) / TileSize;
        int tilesY = (h + TileSize - 1) / TileSize;
        totalTiles = tilesX * tilesY;

        for (int ty = 0; ty < tilesY; ty++)
        {
            int y0 = ty * TileSize;
            int y1 = Math.Min(y0 + TileSize, h);
            int runStart = -1;

            for (int tx = 0; tx < tilesX; tx++)
            {
                int x0 = tx * TileSize;
                int x1 = Math.Min(x0 + TileSize, w);

                bool differs = TileDiffers(prev, cur, stride, x0, x1, y0, y1);
                if (differs) dirtyTiles++;

                // Dirty tiles merge only within a row; rows are never merged with each other.
                if (differs && runStart < 0)
                    runStart = tx;
                else if (!differs && runStart >= 0)
                {
                    rects.Add(RectFromTiles(runStart, tx - 1, y0, y1, w));
                    runStart = -1;
                }
            }

            // A run reaching the row end is closed here.
            if (runStart >= 0)
                rects.Add(RectFromTiles(runStart, tilesX - 1, y0, y1, w));
        }

        return rects;
    }

    private static Rectangle RectFromTiles(int txStart, int txEnd, int y0, int y1, int w)
    {
        int x0 = txStart * TileSize;
        // Clamped so the last rect stops at the frame edge.
        int x1 = Math.Min((txEnd + 1) * TileSize, w);
        return new Rectangle(x0, y0, x1 - x0, y1 - y0);
    }

    private static bool TileDiffers(byte[] prev, byte[] cur, int stride, int x0, int x1, int y0, int y1)
    {
        // Compares row by row and stops at the first differing row.
        int rowBytes = (x1 - x0) * 4;
        int xOff = x0 * 4;
        for (int y = y0; y < y1; y++)
        {
            // Both buffers must hold rows of width * 4 bytes with no padding.
            int rowOff = y * stride + xOff;
            var prevSpan = new ReadOnlySpan<byte>(prev, rowOff, rowBytes);
            var curSpan = new ReadOnlySpan<byte>(cur, rowOff, rowBytes);
            if (!prevSpan.SequenceEqual(curSpan)) return true;
        }
        return false;
    }

    private byte[] BuildKeyframePacket(Bitmap bitmap, int width, int height, out int length)
    {
        _stream.SetLength(0);
        SaveJpeg(bitmap, _stream);
        int jpegLength = (int)_stream.Length;
        length = BinaryProtocol.HeaderSize + jpegLength;
        var packet = ArrayPool<byte>.Shared.Rent(length);
        BinaryProtocol.WriteHeader(packet, BinaryProtocol.Kind.Frame, width, height);
        // GetBuffer exposes the whole internal array; only the first jpegLength bytes belong to
        // this frame.
        Buffer.BlockCopy(_stream.GetBuffer(), 0, packet, BinaryProtocol.HeaderSize, jpegLength);
        return packet;
    }

    /// <summary>
    /// Packet layout after the 12-byte header: 4-byte rect count, then per rect a 20-byte
    /// header (x, y, width, height, JPEG byte length; little-endian Int32 each) followed
    /// immediately by that rect's JPEG bytes. The ArrayPool-rented packet may be larger
    /// than <paramref name="length"/>.
    /// </summary>
    private byte[] BuildPatchPacket(Bitmap bitmap, List<Rectangle> rects, int width, int height, out int length)
    {
        _stream.SetLength(0);
        // Records each rect's JPEG start offset and size as the encoder work proceeds.
        var jpegRects = new (int offset, int size, Rectangle rect)[rects.Count];
        for (int i = 0; i < rects.Count; i++)
        {
            int dataOff = (int)_stream.Length;
            // Each rect is cropped into its own 32bpp bitmap; the JPEGs sit back to back in
            // _stream.
            using var crop = bitmap.Clone(rects[i], System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            SaveJpeg(crop, _stream);
            jpegRects[i] = (dataOff, (int)_stream.Length - dataOff, rects[i]);
        }

        var jpegBytes = _stream.GetBuffer();
        // Example: two rects of 3,000 and 5,000 JPEG bytes give 4 + 40 + 8,000 = 8,044 payload
        // bytes, 8,056 in all.
        int payloadLength = 4 + rects.Count * 20 + (int)_stream.Length;
        length = BinaryProtocol.HeaderSize + payloadLength;
        var packet = ArrayPool<byte>.Shared.Rent(length);
        BinaryProtocol.WriteHeader(packet, BinaryProtocol.Kind.FramePatch, width, height);
        int p = BinaryProtocol.HeaderSize;
        var span = packet.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(p, 4), rects.Count);
        p += 4;
        foreach (var (offset, size, r) in jpegRects)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(p, 4), r.X);
            p += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(p, 4), r.Y);
            p += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(p, 4), r.Width);
            p += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(p, 4), r.Height);
            p += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(p, 4), size);
            p += 4;
            Buffer.BlockCopy(jpegBytes, offset, packet, p, size);
            p += size;
        }
        return packet;
    }

    private void SaveJpeg(Bitmap bmp, MemoryStream dest)
    {
        // Without the JPEG codec the requested quality is not applied.
        if (_jpegCodec is not null)
            bmp.Save(dest, _jpegCodec, _encoderParams);
        else
            bmp.Save(dest, ImageFormat.Jpeg);
    }

    /// <summary>Copies this frame's pixels into the previous-frame buffer used by the next diff.</summary>
    private void CopyToPrev(byte[] curPixels)
    {
        // _prevPixels is at least this long because EnsurePrevBuffer ran earlier in Encode.
        Buffer.BlockCopy(curPixels, 0, _prevPixels, 0, curPixels.Length);
        _prevValid = true;
    }

    private static ImageCodecInfo GetJpegCodec()
    {
        foreach (var codec in ImageCodecInfo.GetImageEncoders())
            if (codec.FormatID == ImageFormat.Jpeg.Guid) return codec;
        return null;
    }
    byte[] IFrameEncoder.Encode(in CapturedFrame frame, in EncodeRequest request, out int length, out bool wasKeyframe) => Encode(in frame, in request, out length, out wasKeyframe);
}
