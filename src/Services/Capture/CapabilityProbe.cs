using Vortice.Direct3D11;
using Vortice.DXGI;
using DebugLog = BranoMex.DebugLog;

namespace BranoMex.Services.Capture;

/// <summary>
/// Jednorazowo sprawdza, co działa na tej maszynie: przechwytywanie DXGI, sprzętowe
/// i programowe kodowanie H.264 oraz dekodowanie H.264. Wynik jest buforowany
/// na całe życie procesu; wyjątek w próbie oznacza brak danej możliwości.
/// </summary>
public sealed class CapabilityProbe
{
    private static CapabilityProbe? _cached;

    public bool DxgiAvailable { get; private set; }
    public bool HardwareH264Encode { get; private set; }
    public bool SoftwareH264Encode { get; private set; }
    public bool H264Decode { get; private set; }

    public static CapabilityProbe Get()
    {
        // Lock-free after the first probe. Concurrent first callers serialize on the lock, and ??=
        // makes RunProbe run only once.
        if (_cached != null) return _cached;
        lock (typeof(CapabilityProbe))
            return _cached ??= RunProbe();
    }

    private static CapabilityProbe RunProbe()
    {
        // Each probe is wrapped separately, so one that throws does not skip the others.
        var probe = new CapabilityProbe
        {
            DxgiAvailable = SafeProbe(ProbeDxgi, "Dxgi"),
            HardwareH264Encode = SafeProbe(ProbeHardwareH264Encode, "H264-HW"),
            SoftwareH264Encode = SafeProbe(ProbeSoftwareH264Encode, "H264-SW"),
            H264Decode = SafeProbe(ProbeH264Decode, "H264Decode"),
        };
        DebugLog.Write("Codec", $"probe: dxgi={probe.DxgiAvailable} mfHw={probe.HardwareH264Encode} " +
                                $"mfSw={probe.SoftwareH264Encode} decode={probe.H264Decode}");
        return probe;
    }

    private static bool SafeProbe(Func<bool> probe, string label)
    {
        try { return probe(); }
        catch (Exception ex) { DebugLog.Write("Codec", $"probe '{label}' threw {ex.GetType().Name}: {ex.Message}"); return false; }
    }

    private static bool ProbeDxgi() => DxgiScreenSource.Probe();
    private static bool ProbeHardwareH264Encode() => H264Encoder.Probe(preferHardware: true);
    private static bool ProbeSoftwareH264Encode() => H264Encoder.Probe(preferHardware: false);

    private static bool ProbeH264Decode()
    {
        // Sama obecność dekodera nie wystarcza — jeśli koder dał próbki, co najmniej jedna
        // musi się zdekodować do poprawnego obrazu BGRA.
        if (!H264Decoder.Probe()) return false;

        var samples = H264Encoder.ProbeEncodeSamples();
        if (samples == null || samples.Count == 0)
            return true;  // dekoder dostępny, brak próbek do sprawdzenia

        using var decoder = H264Decoder.Create();
        foreach (var sample in samples)
        {
            var bgra = decoder.DecodeToBgra(sample, out int w, out int h);
            // Only a full frame counts: exactly w × h × 4 bytes. The long product avoids int
            // overflow.
            if (bgra != null && w > 0 && h > 0 && bgra.Length == (long)w * h * 4) return true;
        }
        // Every sample failed to decode, so decoding is reported as unavailable.
        return false;
    }
}
