namespace BranoMex.Models;

/// <summary>
/// The application's pairing/signaling protocol version.
/// </summary>
public static class ProtocolVersion
{
    /// <summary>Protocol version emitted by this build.</summary>
    public const int Current = 4;
}
