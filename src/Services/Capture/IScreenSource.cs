namespace BranoMex.Services.Capture;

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
