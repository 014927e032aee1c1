namespace BranoMex.Services.Capture;

/// <summary>Per-frame encode parameters handed to an <see cref="IFrameEncoder"/>.</summary>
public readonly struct EncodeRequest
{
    /// <summary>
    /// Drives the JPEG quality, or the H.264 target bitrate after clamping to 20–100.
    /// </summary>
    public readonly long Quality;
    public readonly bool AllowDelta;
    public readonly bool ForceKeyframe;

    public EncodeRequest(long quality, bool allowDelta, bool forceKeyframe)
    {
        Quality = quality;
        AllowDelta = allowDelta;
        ForceKeyframe = forceKeyframe;
    }
}
