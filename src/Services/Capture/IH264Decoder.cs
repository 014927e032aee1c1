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
