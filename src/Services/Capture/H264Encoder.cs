using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace BranoMex.Services.Capture;

/// <summary>
/// Media Foundation H.264 video encoder. Each captured frame's raw BGRA is converted
/// to NV12 and handed straight to an H.264 encoder MFT with no CPU diffing: the MFT
/// does its own motion estimation, so the BGRA->NV12 conversion is the only per-frame
/// CPU cost. With hardware preferred only hardware MFTs are enumerated; otherwise the
/// highest-ranked default encoder MFT is used.
/// </summary>
/// <remarks>
/// Threading: invoked from a single producer thread. The SPS/PPS parameter sets of
/// each configuration are raised once through <see cref="ConfigAvailable"/>.
/// </remarks>
public sealed class H264Encoder : IFrameEncoder
{
    private readonly bool _preferHardware;

    /// <summary>True if hardware encoder MFTs are requested.</summary>
    public bool PrefersHardware => _preferHardware;

    /// <summary>(settings ms, encode ms) of the latest Encode call.</summary>
    public (double, double) LastFrameTiming { get; private set; }

    public bool NeedsRawPixels => true;

    private IMFTransform? _transform; // null until first Reconfigure.
    private ICodecAPI? _codecApi;
    private int _configuredWidth;
    private int _configuredHeight;
    private long _currentBitrate = -1;

    /// <summary>Set after a Reconfigure or Reset so the next frame requests a keyframe; cleared once used.</summary>
    private bool _forceKeyframeNext = true;

    /// <summary>
    /// Frames since the last IDR we requested (1 = the request was just made; 0 = none
    /// pending, or a keyframe has come out since). A new IDR is requested at most once per
    /// <see cref="IdrRequestRetryAfter"/> frames so the MFT is not flooded with requests.
    /// </summary>
    private int _framesSinceIdrRequest;
    private const int IdrRequestRetryAfter = 8; // ~0.27 s @ 30 fps

    /// <summary>Persistent BGRA->NV12 destination (even-clamped dims), reused per frame.</summary>
    private byte[]? _nv12Buffer;

    private const long NominalFrameDuration100Ns = 333_333; // ~1/30 s in 100ns units.

    /// <summary>
    /// Upper bound on synthetic frames the probes feed; an encoder that holds input back may need
    /// several before its first sample.
    /// </summary>
    private const int ProbeMaxFrames = 40;

    /// <summary>
    /// Started at construction, so sample times keep rising across reconfigurations.
    /// </summary>
    private readonly Stopwatch _presentationClock = Stopwatch.StartNew();
    private long _lastSampleTime = -1;

    /// <summary>Whether the SPS/PPS of the current configuration has been raised via <see cref="ConfigAvailable"/>.</summary>
    private bool _configEmitted;
    public event Action<byte[]>? ConfigAvailable;

    public H264Encoder(bool preferHardware)
    {
        _preferHardware = preferHardware;
    }

    /// <summary>
    /// Synchronous 64x64 encode probe: encodes synthetic frames and reports whether the
    /// encoder produced a keyframe. Used to decide whether H.264 may run.
    /// </summary>
    public static bool Probe(bool preferHardware)
    {
        H264Encoder? probe = null;
        try
        {
            probe = new H264Encoder(preferHardware);
            // 500 kbps is also the BitrateFor floor: 64 x 64 x 30 x 0.065 is about 7,987, which
            // clamps up to 500,000.
            probe.Reconfigure(64, 64, 500_000);
            // A lone frame may not produce output right away, so feed several,
            // each with a synthetic shift, and require a real keyframe.
            var bgra = new byte[64 * 64 * 4];
            for (int i = 0; i < ProbeMaxFrames; i++)
            {
                for (int p = 0; p < bgra.Length; p++)
                    bgra[p] = (byte)((p + i * 37) & 0xFF);
                // Only the first frame asks for a keyframe; the throttle in Encode would drop
                // repeats on the next seven frames anyway.
                var request = new EncodeRequest(50, false, i == 0);
                var encFrame = new CapturedFrame { Width = 64, Height = 64, Pixels = bgra, WasResize = i == 0 };
                var bytes = probe.Encode(in encFrame, in request, out var length, out var wasKeyframe);
                // With no output Encode returns Array.Empty, which must not go back to the pool,
                // so only non-empty packets are returned.
                if (length > 0)
                    System.Buffers.ArrayPool<byte>.Shared.Return(bytes);
                if (length > 0 && wasKeyframe)
                    return true;
            }
            return false;
        }
        catch
        {
            // Any failure to create, configure or run the encoder means H.264 is not used.
            return false;
        }
        finally
        {
            probe?.Dispose();
        }
    }

    /// <summary>
    /// Like <see cref="Probe"/> but returns the actual H.264 sample bytes it produced
    /// (packet header stripped), one per encoded probe frame, for bitstream inspection.
    /// Returns null when the encoder can't be created/configured or produced no output.
    /// </summary>
    public static List<byte[]>? ProbeEncodeSamples()
    {
        H264Encoder? probe = null;
        try
        {
            // Uses the sort-and-filter encoder list, not the hardware-only one.
            probe = new H264Encoder(false);
            probe.Reconfigure(64, 64, 500_000);
            var samples = new List<byte[]>();
            var bgra = new byte[64 * 64 * 4];
            // Stops after four samples or ProbeMaxFrames frames, whichever comes first.
            for (int i = 0; i < ProbeMaxFrames && samples.Count < 4; i++)
            {
                for (int p = 0; p < bgra.Length; p++)
                    bgra[p] = (byte)((p + i * 37) & 0xFF);
                var request = new EncodeRequest(50, false, i == 0);
                var encFrame = new CapturedFrame { Width = 64, Height = 64, Pixels = bgra, WasResize = i == 0 };
                var pooled = probe.Encode(in encFrame, in request, out var length, out _);
                if (length > BinaryProtocol.HeaderSize) // strip the 12-byte packet header
                {
                    var data = new byte[length - BinaryProtocol.HeaderSize];
                    Buffer.BlockCopy(pooled, BinaryProtocol.HeaderSize, data, 0, data.Length);
                    samples.Add(data);
                }
                if (length > 0)
                    System.Buffers.ArrayPool<byte>.Shared.Return(pooled);
            }
            return samples.Count > 0 ? samples : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            probe?.Dispose();
        }
    }

    // Media Foundation must be started once per process before MFTEnumEx/CreateSample
    // are usable.
    private static bool _mfStarted;

    private static void EnsureMFStarted()
    {
        if (_mfStarted) return;
        MediaFactory.MFStartup(fastStartup: true);
        _mfStarted = true;
    }

    public byte[] Encode(in CapturedFrame frame, in EncodeRequest request, out int length, out bool wasKeyframe)
    {
        var sw = Stopwatch.StartNew();
        // The encoder takes even dimensions only: drop at most 1px per axis.
        int w = frame.Width & ~1;
        int h = frame.Height & ~1;
        // Only a size change rebuilds the transform; otherwise just the bitrate may move.
        bool needsReconfigure = _transform is null || w != _configuredWidth || h != _configuredHeight;
        // Example: quality 50 at 1920x1080 gives q = 0.5, 0.065 bits per pixel, about 4,043,520
        // bps.
        double bitrate = BitrateFor(request.Quality, w, h, 30);
        if (needsReconfigure)
        {
            Reconfigure(w, h, (long)bitrate);
            _forceKeyframeNext = true;
        }
        else
        {
            ApplyBitrateIfChanged((long)bitrate);
        }
        double timingSettingsMs = sw.Elapsed.TotalMilliseconds;

        bool forceKeyframe = request.ForceKeyframe || _forceKeyframeNext;
        // Consumed here even when the throttle below drops the request.
        _forceKeyframeNext = false;
        // A request sets the counter to 1, so requests on the next seven frames are dropped; the
        // eighth frame may request again unless a keyframe came out first.
        if (forceKeyframe && _framesSinceIdrRequest > 0 && _framesSinceIdrRequest < IdrRequestRetryAfter)
            forceKeyframe = false;

        // The NV12 buffer is shared across frames; SubmitFrame copies it into a Media Foundation
        // buffer before the next conversion overwrites it.
        var nv12 = ConvertBgraToNv12(frame.Pixels, frame.Width, frame.Height, w, h);
        SubmitFrame(nv12, w, h, forceKeyframe);
        // The counter climbs only while a request is pending and stays 0 otherwise.
        if (forceKeyframe)
            _framesSinceIdrRequest = 1;
        else if (_framesSinceIdrRequest > 0)
            _framesSinceIdrRequest++;

        // At most one encoded sample is pulled per call; further pending output waits for the next
        // call.
        var (data, isKeyframe) = DrainEncodedOutput();
        if (data is null)
        {
            length = 0;
            wasKeyframe = false;
            LastFrameTiming = (timingSettingsMs, sw.Elapsed.TotalMilliseconds - timingSettingsMs);
            // Length 0 tells the caller nothing was rented.
            return Array.Empty<byte>();
        }

        // A keyframe ends the pending request, so the next forced keyframe is not throttled.
        if (isKeyframe)
            _framesSinceIdrRequest = 0;

        // Parameter sets are looked for only in the first keyframe after a Reconfigure or Reset.
        if (!_configEmitted && isKeyframe)
        {
            _configEmitted = true;
            var config = ExtractParameterSets(data);
            if (config is not null)
                ConfigAvailable?.Invoke(config);
        }

        var kind = isKeyframe ? BinaryProtocol.Kind.H264Key : BinaryProtocol.Kind.H264Delta;
        // The rented array may be longer than length; callers return it to ArrayPool<byte>.Shared,
        // as the probes do.
        var packet = ArrayPool<byte>.Shared.Rent(BinaryProtocol.HeaderSize + data.Length);
        BinaryProtocol.WriteHeader(packet, kind, w, h);
        Buffer.BlockCopy(data, 0, packet, BinaryProtocol.HeaderSize, data.Length);
        length = BinaryProtocol.HeaderSize + data.Length;
        wasKeyframe = isKeyframe;
        LastFrameTiming = (timingSettingsMs, sw.Elapsed.TotalMilliseconds - timingSettingsMs);
        return packet;
    }

    /// <summary>Requests a keyframe on the next frame and re-emits the parameter sets.</summary>
    public void Reset()
    {
        _forceKeyframeNext = true;
        // Clearing the counter lets the requested keyframe bypass the throttle.
        _framesSinceIdrRequest = 0;
        _configEmitted = false;
    }

    private void Reconfigure(int w, int h, long bitrate)
    {
        EnsureMFStarted();
        // The old transform gets end-of-stream and is released before a new one is enumerated.
        DisposeTransform();

        // MFT_ENUM_FLAG_HARDWARE (0x4) | MFT_ENUM_FLAG_SORTANDFILTER (0x40), or sort-and-filter only.
        uint activateFlags = _preferHardware ? 0x44u : 0x40u;
        using var activates = MediaFactory.MFTEnumEx(
            TransformCategoryGuids.VideoEncoder,
            activateFlags,
            new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.NV12 },
            new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.H264 });
        IMFActivate? activate = null;
        foreach (var candidate in activates)
        {
            // Highest-ranked candidate first.
            activate = candidate;
            break;
        }

        // There is no fallback to software here; Probe turns this exception into false.
        if (activate is null)
            throw new InvalidOperationException(
                $"No {(_preferHardware ? "hardware" : "software")} H.264 encoder MFT available.");

        _transform = activate.ActivateObject<IMFTransform>();
        _codecApi = TryGetCodecApi(_transform);

        // 1. Output type first (H.264, bitrate, size, 30 fps, progressive, keyframe spacing).
        using (var outputType = MediaFactory.MFCreateMediaType())
        {
            // H.264 encoder MFTs accept an input type only after the output type is set, so this
            // block must stay first.
            outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            outputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            // BitrateFor caps the rate at 25,000,000, well inside uint range.
            outputType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrate);
            outputType.Set(MediaTypeAttributeKeys.FrameSize, PackSize(w, h));
            outputType.Set(MediaTypeAttributeKeys.FrameRate, PackSize(30, 1));
            outputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            outputType.Set(MediaTypeAttributeKeys.MaxKeyframeSpacing, 300u); // at most 300 frames between keyframes
            _transform.SetOutputType(0, outputType, 0);
        }

        // 2. Input type: NV12 frames.
        using (var inputType = MediaFactory.MFCreateMediaType())
        {
            inputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            inputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
            // Must equal the output frame size; ConvertBgraToNv12 fills exactly w x h.
            inputType.Set(MediaTypeAttributeKeys.FrameSize, PackSize(w, h));
            inputType.Set(MediaTypeAttributeKeys.FrameRate, PackSize(30, 1));
            inputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            _transform.SetInputType(0, inputType, 0);
        }

        // 3. ICodecAPI extras: AFTER both types are in place.
        ApplyLowLatencyConfig(bitrate);

        _configuredWidth = w;
        _configuredHeight = h;
        _currentBitrate = bitrate;

        _configEmitted = false;
        _framesSinceIdrRequest = 0; // a fresh transform: allow the first-frame IDR
        // Fresh pipeline: restart the monotonic sample-time guard.
        _lastSampleTime = -1;
    }

    private void ApplyLowLatencyConfig(long bitrate)
    {
        if (_codecApi is null) return;
        // Best-effort: not every MFT exposes every property, so this never gates the
        // encoding path. The B-picture count is 0 so frames come out without reordering delay.
        TrySet(CodecApiKeys.AVLowLatencyMode, true);
        // Constant bitrate around the mean rate set on the next line.
        TrySet(CodecApiKeys.AVEncCommonRateControlMode, (uint)AVEncCommonRateControlMode.CBR);
        TrySet(CodecApiKeys.AVEncCommonMeanBitRate, (uint)bitrate);
        // 100 leans toward quality over speed on the 0–100 scale.
        TrySet(CodecApiKeys.AVEncCommonQualityVsSpeed, 100u);
        TrySet(CodecApiKeys.AVEncMPVDefaultBPictureCount, 0u);
    }

    /// <summary>
    /// Per-frame cheap path: only touches the MFT's mean bitrate if the target moved by
    /// 10% or more from the current one. Does nothing if the MFT has no ICodecAPI
    /// (<see cref="_codecApi"/> null).
    /// </summary>
    private void ApplyBitrateIfChanged(long bitrate)
    {
        if (_codecApi is null) return;
        // Example: at 4,000,000 a target of 4,300,000 is ignored (under 400,000 apart); 4,500,000
        // is applied.
        if (_currentBitrate > 0 && Math.Abs(bitrate - _currentBitrate) < _currentBitrate * 0.1) return;
        TrySet(CodecApiKeys.AVEncCommonMeanBitRate, (uint)bitrate);
        _currentBitrate = bitrate;
    }

    /// <summary>
    /// Best-effort ICodecAPI property set; failures are swallowed.
    /// </summary>
    private void TrySet(Guid key, object value)
    {
        if (_codecApi is null) return;
        try
        {
            // SetValue takes both by ref, so local copies are passed.
            var k = key;
            var v = value;
            _codecApi.SetValue(ref k, ref v);
        }
        catch
        {
            // An MFT may not support this exact property. The encoder still works without it.
        }
    }

    /// <summary>
    /// Returns the transform's ICodecAPI, or null if it doesn't implement the interface,
    /// so the encoder carries on without these extras.
    /// </summary>
    private static ICodecAPI? TryGetCodecApi(IMFTransform transform)
    {
        // A Vortice transform is no runtime COM wrapper, so the interface is asked of its pointer.
        try { return Marshal.GetObjectForIUnknown(transform.NativePointer) as ICodecAPI; }
        catch { return null; }
    }

    // MFSampleExtension_CleanPoint.
    private static readonly Guid MFSampleExtensionCleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");

    private unsafe void SubmitFrame(byte[] nv12, int w, int h, bool forceKeyframe)
    {
        // Best-effort keyframe request: an MFT that rejects it is tolerated by TrySet.
        if (forceKeyframe)
            TrySet(CodecApiKeys.AVEncVideoForceKeyFrame, 1u);

        // The NV12 bytes are copied into native memory that the sample owns.
        using var buffer = MediaFactory.MFCreateMemoryBuffer(nv12.Length);
        buffer.Lock(out nint ptr, out _, out _);
        try
        {
            fixed (byte* src = nv12)
            {
                System.Buffer.MemoryCopy(src, (void*)ptr, nv12.Length, nv12.Length);
            }
        }
        finally { buffer.Unlock(); }
        // A new memory buffer reports zero valid bytes until CurrentLength is set.
        buffer.CurrentLength = nv12.Length;

        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        // Stopwatch Elapsed ticks are TimeSpan ticks, the same 100 ns unit Media Foundation uses.
        long sampleTime = _presentationClock.Elapsed.Ticks; // 100ns units - strictly monotonic
        // Two frames within one tick still get rising times: 5000 after 5000 becomes 5001.
        if (sampleTime <= _lastSampleTime)
            sampleTime = _lastSampleTime + 1;
        _lastSampleTime = sampleTime;
        sample.SampleTime = sampleTime;
        // Always the nominal 1/30 s, whatever the real capture interval.
        sample.SampleDuration = NominalFrameDuration100Ns;
        _transform!.ProcessInput(0, sample, 0);
    }

    /// <summary>
    /// Pulls one encoded sample from the MFT. Returns its bytes (null when no output is
    /// ready) and whether it was a clean point.
    /// </summary>
    private (byte[]? data, bool wasKeyframe) DrainEncodedOutput()
    {
        var outputInfo = _transform!.GetOutputStreamInfo(0);
        var mftProvidesBuffers = (outputInfo.Flags & 0x100) != 0; // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES

        IMFSample? outputSample = null;
        IMFMediaBuffer? outputBuffer = null;
        try
        {
            // A sample is supplied only when the MFT does not allocate its own; Math.Max keeps a
            // zero size request valid.
            if (!mftProvidesBuffers)
            {
                outputBuffer = MediaFactory.MFCreateMemoryBuffer(Math.Max(1, outputInfo.Size));
                outputSample = MediaFactory.MFCreateSample();
                outputSample.AddBuffer(outputBuffer);
            }

            var outputBuffers = new OutputDataBuffer { StreamID = 0, Sample = outputSample };
            var result = _transform!.ProcessOutput(ProcessOutputFlags.None, 1, ref outputBuffers, out _);
            // A failure result, including need-more-input while the encoder is still buffering, is
            // reported as no output.
            if (result.Failure) return (null, false);
            var sample = outputBuffers.Sample;
            if (sample is null) return (null, false);

            // Release an MFT-provided sample instead of leaking it per frame.
            IMFSample? mftSample = outputSample is not null && sample.NativePointer == outputSample.NativePointer ? null : sample;
            try
            {
                // Joins a multi-buffer sample into one buffer so a single copy reads the whole
                // bitstream.
                using var contiguous = sample.ConvertToContiguousBuffer();
                contiguous.Lock(out nint dataPtr, out _, out var dataLength);
                byte[] data;
                bool wasKeyframe;
                try
                {
                    data = new byte[dataLength];
                    Marshal.Copy(dataPtr, data, 0, dataLength);
                    wasKeyframe = TryGetCleanPoint(sample);
                }
                finally { contiguous.Unlock(); }
                return (data, wasKeyframe);
            }
            finally
            {
                mftSample?.Dispose();
            }
        }
        finally
        {
            outputBuffer?.Dispose();
            outputSample?.Dispose();
        }
    }

    private static bool TryGetCleanPoint(IMFSample sample)
    {
        // Reads MFSampleExtension_CleanPoint off the sample's attributes; a missing
        // attribute counts as not a clean point.
        try
        {
            using var attributes = sample.QueryInterface<IMFAttributes>();
            return attributes.GetUInt32(MFSampleExtensionCleanPoint) != 0;
        }
        catch { return false; }
    }

    private static byte[]? ExtractParameterSets(byte[] annexB)
    {
        using var configStream = new MemoryStream();
        int off = 0;
        // The bound keeps off + 3 in range for the NAL header read. Only 3-byte start codes match;
        // a 4-byte one is found at its second zero.
        while (off < annexB.Length - 3)
        {
            if (annexB[off] == 0 && annexB[off + 1] == 0 && annexB[off + 2] == 1)
            {
                int nalStart = off;
                int nextSc = FindNextStartCode(annexB, off + 3);
                // The low 5 bits are nal_unit_type: 7 is SPS, 8 is PPS.
                int nalType = annexB[off + 3] & 0x1F;
                if (nalType == 7 || nalType == 8)
                    configStream.Write(annexB, nalStart, (nextSc < 0 ? annexB.Length : nextSc) - nalStart);
                off = nextSc < 0 ? annexB.Length : nextSc;
            }
            else
            {
                off++;
            }
        }

        // Null when the keyframe carried no SPS or PPS; ConfigAvailable is then not raised.
        return configStream.Length > 0 ? configStream.ToArray() : null;
    }

    private static int FindNextStartCode(byte[] data, int from)
    {
        // Same bound as the caller, so a start code in the last three bytes is not found and that
        // NAL runs to the end.
        for (int i = from; i < data.Length - 3; i++)
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
                return i;
        return -1;
    }

    /// <summary>
    /// Width or numerator in the high 32 bits: 1920x1080 packs as (1920 &lt;&lt; 32) | 1080, 30 fps
    /// as (30 &lt;&lt; 32) | 1.
    /// </summary>
    private static ulong PackSize(int a, int b) => ((ulong)(uint)a << 32) | (uint)b;

    private static double BitrateFor(long quality, int w, int h, int fps)
    {
        // Quality below 20 counts as 20, above 100 as 100.
        var q = Math.Clamp(quality, 20L, 100L) / 100.0;
        // Ranges from 0.0272 bits per pixel at q = 0.2 to 0.2 at q = 1.
        var bpp = 0.02 + 0.18 * q * q;
        return Math.Clamp(bpp * w * h * fps, 500_000d, 25_000_000d);
    }

    /// <summary>
    /// Converts the BGRA frame into the reused NV12 buffer, cropped to
    /// <paramref name="cropW"/> x <paramref name="cropH"/>: a Y plane followed by an
    /// interleaved UV plane with one UV pair per 2x2 block.
    /// </summary>
    private unsafe byte[] ConvertBgraToNv12(byte[] bgra, int srcW, int srcH, int cropW, int cropH)
    {
        // Y plane plus half-size UV plane: 1920x1080 needs 2,073,600 + 1,036,800 = 3,110,400
        // bytes.
        int nv12Len = cropW * cropH + (cropW * cropH / 2);
        if (_nv12Buffer is null || _nv12Buffer.Length != nv12Len)
            _nv12Buffer = new byte[nv12Len];

        // The stride comes from the source width, so an odd-width frame is read with its real row
        // length while only cropW columns are converted.
        int srcStride = srcW * 4;
        fixed (byte* src = bgra)
        fixed (byte* dst = _nv12Buffer)
        {
            ColorConversion.BgraToNv12(src, srcStride, dst, cropW, cropH);
        }

        return _nv12Buffer;
    }

    private void DisposeTransform()
    {
        try
        {
            // Errors are ignored because the transform may be in any state here.
            _transform?.ProcessMessage(TMessageType.MessageNotifyEndOfStream, UIntPtr.Zero);
        }
        catch { }
        // Released with the transform so no property set reaches the released object.
        if (_codecApi is not null) Marshal.ReleaseComObject(_codecApi);
        _codecApi = null;
        _transform?.Dispose();
        _transform = null;
    }

    public void Dispose()
    {
        DisposeTransform();
    }

    byte[] IFrameEncoder.Encode(in CapturedFrame frame, in EncodeRequest request, out int length, out bool wasKeyframe) => Encode(in frame, in request, out length, out wasKeyframe);
}
