namespace BranoMex.Services.Capture;

/// <summary>
/// AVEncCommonRateControlMode values of the Media Foundation codec properties.
/// </summary>
public enum AVEncCommonRateControlMode { CBR, PeakConstrainedVBR, UnconstrainedVBR, Quality, LowDelayVBR, GlobalVBR, GlobalLowDelayVBR }
