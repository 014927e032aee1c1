using Vortice.Direct3D11;
using Vortice.DXGI;

namespace BranoMex.Services.Capture;

/// <summary>
/// Encodes captured frames into an H.264 stream.
/// </summary>
public interface IFrameEncoder
{
    /// <summary>
    /// Encodes the frame. Returns the output buffer, with the encoded length and whether
    /// the output is a keyframe.
    /// </summary>
    byte[] Encode(in CapturedFrame frame, in EncodeRequest request, out int length, out bool wasKeyframe);

    void Reset();

    /// <summary>Whether the encoder needs the frame's raw pixels.</summary>
    bool NeedsRawPixels { get; }

    /// <summary>Settings and encode times of recent frames, in ms.</summary>
    (double SettingsMs, double EncodeMs) LastFrameTiming { get; }
}
