using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BranoMex.Services.Capture;

/// <summary>
/// Fallback path: BitBlt from the monitor bounds into a reused
/// Bitmap.
///
/// Ownership: the returned bitmap stays valid until the next acquire.
/// The pipeline only reads it (hash/resize/encode/preview).
/// </summary>
public sealed class GdiScreenSource : IScreenSource
{
    // Monitor index for the picker.
    public int MonitorIndex { get; set; } = -1;
    // Exposes the bitmap to the pipeline.
    public Bitmap? Bitmap => _bitmap;

    private Bitmap? _bitmap;
    private Graphics? _graphics;
    private Rectangle _bounds;
    private byte[]? _pixelBuffer;
    private int _stride;

    public (int Width, int Height) CurrentSize => (_bounds.Width, _bounds.Height);
    public int Stride => _stride;

    public bool TryAcquireFrame(int timeoutMs, out CapturedFrame frame)
    {
        var bounds = MonitorEnumerator.GetBounds(MonitorIndex);
        // The bitmap is rebuilt only when none exists yet or the monitor's width or height
        // changed. A move with the same size keeps the bitmap, and the copy below still reads from
        // the fresh bounds.
        var resize = _bitmap is null || _graphics is null || bounds.Width != _bounds.Width || bounds.Height != _bounds.Height;
        if (resize)
        {
            _graphics?.Dispose();
            _bitmap?.Dispose();
            _bounds = bounds;
            _bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
            _graphics = Graphics.FromImage(_bitmap);
            // This is a tight stride with no row padding. For example, a 1920-pixel-wide monitor
            // gives 7680 bytes per row.
            _stride = bounds.Width * 4;
            var needed = _stride * bounds.Height;
            // The buffer only grows, so after a shrink it can be longer than the frame. Readers
            // must use width, height and Stride, not the array length.
            if (_pixelBuffer is null || _pixelBuffer.Length < needed)
            {
                _pixelBuffer = new byte[needed];
            }
        }
        // Each call overwrites the whole reused bitmap. Anything read from the previous frame is
        // gone after this.
        _graphics!.CopyFromScreen(
            bounds.Left, bounds.Top, 0, 0, bounds.Size,
            CopyPixelOperation.SourceCopy);
        // Pixels stay unset here and are filled only on demand by EnsurePixels.
        frame = new CapturedFrame
        {
            Width = bounds.Width,
            Height = bounds.Height,
            DirtyRectsValid = false, // no DWM dirty info — pipeline hashes and resends
            WasResize = resize,
        };
        return true;
    }

    // GDI capture state is plain memory — nothing to hold or release.
    public void Release() { }

    /// <summary>
    /// Returns false before the first successful acquire, since there are no previous pixels to
    /// reuse.
    /// </summary>
    public bool TryReuseLastFrame(out CapturedFrame frame)
    {
        // Hash-skip path: no BitBlt — the caller already has the previous
        // pixels and just needs fresh timestamps/geometry.
        if (_bitmap is null)
        {
            frame = null!;
            return false;
        }
        frame = new CapturedFrame
        {
            Width = _bounds.Width,
            Height = _bounds.Height,
            DirtyRectsValid = false,
            WasResize = false,
        };
        return true;
    }

    public void EnsurePixels(CapturedFrame frame)
    {
        if (frame.Pixels is not null)
        {
            return;
        }
        // The array is the shared _pixelBuffer, so it is overwritten by the next CopyPixels.
        frame.Pixels = CopyPixels();
        frame.PixelOffset = 0;
    }

    /// <summary>
    /// The frame argument is not used; this always returns the current reused bitmap.
    /// </summary>
    public Bitmap? TryGetBitmap(CapturedFrame frame)
    {
        return _bitmap;
    }

    /// <summary>
    /// Requires a prior successful acquire, because _bitmap and _pixelBuffer are dereferenced
    /// without checks.
    /// </summary>
    public byte[] CopyPixels()
    {
        var data = _bitmap!.LockBits(new Rectangle(0, 0, _bounds.Width, _bounds.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // Rows are copied one at a time: source rows step by the locked data.Stride,
            // destination rows by the tight _stride.
            var rowBytes = _bounds.Width * 4;
            for (var y = 0; y < _bounds.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, _pixelBuffer!, y * _stride, rowBytes);
            }
        }
        finally
        {
            _bitmap.UnlockBits(data);
        }
        return _pixelBuffer!;
    }

    public void Dispose()
    {
        _graphics?.Dispose();
        _bitmap?.Dispose();
    }
}
