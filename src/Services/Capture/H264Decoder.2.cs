using System.Runtime.CompilerServices;

namespace BranoMex.Services.Capture;

/// <summary>
/// Annex-B H.264 → BGRA, one access unit at a time.
/// </summary>
public interface IH264Decoder : IDisposable
{
    /// <summary>Sets the decoder's stream configuration.</summary>
    void SetConfig(byte[] annexBConfig);

    /// <summary>Decodes one Annex-B access unit; returns null when the decoder produced
    /// no output for this input.</summary>
    byte[]? DecodeToBgra(byte[] annexBFrame, out int width, out int height);

    /// <summary>
    /// True when the last DecodeToBgra returned null because the decoder is waiting for
    /// more input rather than because of an error.
    /// </summary>
    bool LastResultWasPending { get; }

    /// <summary>
    /// Discards any output the decoder is still holding.
    /// </summary>
    void Flush();
}

/// <summary>
/// Capture source for the encode path; its dimensions change when the screen does.
/// </summary>
public interface IScreenSource : IDisposable
{
    /// <summary>Current capture size (changes when resolution or orientation changes).</summary>
    (int Width, int Height) CurrentSize { get; }

    /// <summary>
    /// Attempts to acquire a new desktop frame. Fills <paramref name="frame"/> and returns
    /// true, or returns false on timeout (desktop unchanged).
    /// </summary>
    bool TryAcquireFrame(int timeoutMs, out CapturedFrame frame);

    /// <summary>
    /// Re-emits the most recently delivered frame. Returns false when no frame exists yet.
    /// </summary>
    bool TryReuseLastFrame(out CapturedFrame frame);

    /// <summary>
    /// Releases the frame returned by <see cref="TryAcquireFrame"/>; use
    /// <see cref="EnsurePixels"/> first if CPU access is needed.
    /// </summary>
    void Release();

    /// <summary>
    /// Ensures the frame carries readable pixels. Must be called BEFORE Release().
    /// </summary>
    void EnsurePixels(CapturedFrame frame);

    /// <summary>
    /// Returns a Bitmap view of the frame, or null when none is available.
    /// </summary>
    System.Drawing.Bitmap? TryGetBitmap(CapturedFrame frame);
}
