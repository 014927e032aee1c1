/*
 * Holds fixed GUID property keys as static read-only fields, for setting encoder options through
 * ICodecAPI; the class has no methods, so any use of these values happens where they are passed
 * in.
 */
namespace BranoMex.Services.Capture;

/// <summary>
/// Codec API property keys from <c>codecapi.h</c>, used to configure the encoder through <c>ICodecAPI</c>.
/// </summary>
public static class CodecApiKeys
{
    /// <summary>
    /// Each Guid is parsed from its string once, when the class is first touched, and every caller
    /// then reads the same value.
    /// </summary>
    public static readonly Guid AVLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid AVEncCommonQualityVsSpeed = new("98332df8-03cd-476b-89fa-3f9e442dec9f");
    public static readonly Guid AVEncMPVDefaultBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    public static readonly Guid AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    public static readonly Guid AVEncH264CABACEnable = new("ee6cad62-d305-4248-a50e-e1b255f7caf8");
}
