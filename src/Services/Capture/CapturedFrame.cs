using System.Drawing;

namespace BranoMex.Services.Capture;

/// <summary>Jedna przechwycona klatka ekranu wraz z informacją o zmienionych obszarach.</summary>
public sealed class CapturedFrame
{
    public int Width;
    public int Height;
    /// <summary>
    /// May be empty until a source's EnsurePixels fills it for encoders needing raw pixels.
    /// </summary>
    public byte[]? Pixels;
    public int PixelOffset;
    public bool DirtyRectsValid;
    public List<Rectangle>? DirtyRects;
    public bool WasResize;
    public object? GpuTexture;
}
