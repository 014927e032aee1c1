namespace BranoMex.Services.Capture;

/// <summary>
/// Łączy źródło obrazu ekranu z koderem klatek. Po powtarzających się błędach sesja
/// przechodzi z DXGI na GDI albo z H.264 na JPEG.
/// </summary>
public sealed class CapturePipeline
{
    private readonly object _lock = new();
    /// <summary>
    /// GDI and JPEG need no probe. SelectForSession replaces them per session.
    /// </summary>
    private IScreenSource _source = new GdiScreenSource();
    private IFrameEncoder _encoder = new JpegDeltaEncoder();

    public int MonitorIndex { get; set; } = -1;

    /// <summary>
    /// Short wait, so a call with no new frame returns quickly.
    /// </summary>
    private const int AcquireTimeoutMs = 8;
    /// <summary>
    /// Created only when a keyframe is owed before the main source has delivered anything. Disposed
    /// at each new session.
    /// </summary>
    private GdiScreenSource? _keyframeFallback;

    private int _sourceFailures, _encoderFailures;
    /// <summary>
    /// Counts consecutive failures of the same part; any successful frame resets both counters.
    /// </summary>
    private const int FailuresBeforeDemote = 3;
    private DateTime _lastFailureLogUtc;
    private int _failuresSinceLog;
    private static readonly TimeSpan FailureLogInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// False by default, so H.264 is never chosen until SetH264Allowed(true).
    /// </summary>
    private bool _h264Allowed;

    /// <summary>
    /// Oddzielają błędy źródła obrazu od błędów kodera, żeby <see cref="NoteCaptureFailure"/>
    /// degradował właściwą część.
    /// </summary>
    public sealed class ScreenSourceException : Exception
    {
        public ScreenSourceException(Exception inner) : base(inner.Message, inner) { }
    }

    public sealed class FrameEncoderException : Exception
    {
        public FrameEncoderException(Exception inner) : base(inner.Message, inner) { }
    }

    /// <summary>Ile razy klatka kluczowa była wymagana przy nieruchomym ekranie i podano ponownie
    /// ostatnią klatkę dostarczoną przez źródło.</summary>
    public int KeyframesFromLastFrame { get; private set; }

    /// <summary>Ile razy klatkę kluczową pobrano jednorazowo przez GDI, bo źródło nie dostarczyło
    /// jeszcze żadnej klatki.</summary>
    public int KeyframesFromFallback { get; private set; }

    private GdiScreenSource KeyframeFallbackSource()
    {
        _keyframeFallback ??= new GdiScreenSource();
        _keyframeFallback.MonitorIndex = MonitorIndex;
        return _keyframeFallback;
    }

    /// <summary>Pobiera i koduje jedną klatkę. Zwraca pustą tablicę, gdy ekran się nie zmienił
    /// i klatka kluczowa nie jest wymagana.</summary>
    public byte[] CaptureFramePacket(long quality, bool allowDelta, bool forceKeyframe, out int length, out bool wasKeyframe)
    {
        // One lock serializes capture, encoding, session switching and failure counting, so source
        // and encoder are never replaced mid-frame.
        lock (_lock)
        {
            // Local copy because the demotion below replaces _source and the fallback path swaps
            // in the GDI grab. The finally block must release whichever source produced the frame.
            var source = _source;
            CapturedFrame? frame;
            bool got;
            try
            {
                got = source.TryAcquireFrame(AcquireTimeoutMs, out frame);
                // Retries once on GDI in the same call, so the demotion does not cost a frame.
                if (!got && source is DxgiScreenSource dxgi && dxgi.ShouldDemote)
                {
                    DemoteSourceToGdi("DXGI unavailable or lost for too long");
                    source = _source;
                    got = source.TryAcquireFrame(AcquireTimeoutMs, out frame);
                }
            }
            catch (Exception ex) { throw new ScreenSourceException(ex); }

            if (!got)
            {
                if (!forceKeyframe)
                {
                    length = 0; wasKeyframe = false;
                    return Array.Empty<byte>();   // no change — nothing to send
                }
                try
                {
                    if (source.TryReuseLastFrame(out frame))
                    {
                        // Logged only on the first occurrence. SelectForSession resets the
                        // counter.
                        if (KeyframesFromLastFrame++ == 0)
                            DebugLog.Write("Capture", "keyframe owed on an idle screen — re-serving the last delivered frame");
                    }
                    else
                    {
                        // One-off GDI grab. _source itself is left unchanged.
                        source = KeyframeFallbackSource();
                        if (!source.TryAcquireFrame(AcquireTimeoutMs, out frame))
                        {
                            length = 0; wasKeyframe = false;
                            return Array.Empty<byte>();
                        }
                        if (KeyframesFromFallback++ == 0)
                            DebugLog.Write("Capture", "keyframe owed before the source ever delivered a frame — one GDI grab");
                    }
                }
                catch (Exception ex) { throw new ScreenSourceException(ex); }
            }

            try
            {
                byte[] result;
                try
                {
                    // Exceptions while preparing pixels or the bitmap count against the source,
                    // not the encoder.
                    if (_encoder.NeedsRawPixels) source.EnsurePixels(frame!);
                    if (_encoder is JpegDeltaEncoder jpegEnc)
                        jpegEnc.SourceBitmap = source.TryGetBitmap(frame!);
                }
                catch (Exception ex) { throw new ScreenSourceException(ex); }

                try
                {
                    var req = new EncodeRequest(quality, allowDelta, forceKeyframe);
                    // frame is set here: either got was true or one of the keyframe branches
                    // supplied it.
                    result = _encoder.Encode(in frame!, in req, out length, out wasKeyframe);
                }
                catch (Exception ex) { throw new FrameEncoderException(ex); }

                // Success breaks both failure streaks, so only consecutive failures lead to a demotion.
                _sourceFailures = 0;
                _encoderFailures = 0;
                return result;
            }
            finally
            {
                // Always released, also on an encode failure, on the source that produced the
                // frame.
                source.Release();
            }
        }
    }

    public void ResetDelta()
    {
        lock (_lock) _encoder.Reset();
    }

    public event Action<byte[]>? H264ConfigAvailable;

    /// <summary>When false, encoder selection never picks H.264 and falls back to JPEG.</summary>
    public void SetH264Allowed(bool allowed) => _h264Allowed = allowed;

    /// <summary>Chooses the capture source and frame encoder for a new session from the pinned settings
    /// and the capability probe, and resets the failure counters.</summary>
    public void SelectForSession(string captureBackendPin, string? videoCodecPin)
    {
        lock (_lock)
        {
            _sourceFailures = _encoderFailures = 0;
            _failuresSinceLog = 0;
            KeyframesFromLastFrame = KeyframesFromFallback = 0;
            _keyframeFallback?.Dispose(); _keyframeFallback = null;
            var probe = CapabilityProbe.Get();

            // A "DXGI" pin without DXGI support yields null, and the current source stays. Any
            // other pin prefers DXGI when probed, else GDI.
            IScreenSource? wanted = captureBackendPin switch
            {
                "GDI" => new GdiScreenSource(),
                "DXGI" => probe.DxgiAvailable ? new DxgiScreenSource() : null,
                _ => probe.DxgiAvailable ? new DxgiScreenSource() : new GdiScreenSource()
            };
            // A source of the same type is kept and the new instance discarded.
            if (wanted != null && wanted.GetType() != _source.GetType())
            {
                _source.Dispose();
                _source = wanted;
            }
            else wanted?.Dispose();
            ApplyMonitorIndex();

            var enc = SelectEncoder(videoCodecPin, probe);
            if (enc != null && !ReferenceEquals(enc, _encoder))
            {
                // Unsubscribed before disposal so the old encoder's event no longer reaches this
                // pipeline.
                if (_encoder is H264Encoder oldH) oldH.ConfigAvailable -= OnH264ConfigAvailable;
                (_encoder as IDisposable)?.Dispose();
                _encoder = enc;
                if (_encoder is H264Encoder h) h.ConfigAvailable += OnH264ConfigAvailable;
            }
            else if (ReferenceEquals(enc, _encoder) == false && enc is IDisposable d)
                d.Dispose();
        }
    }

    private void OnH264ConfigAvailable(byte[] config) => H264ConfigAvailable?.Invoke(config);

    /// <summary>Points the capture sources at another monitor and resets the encoder.</summary>
    public void SwitchMonitor(int monitorIndex)
    {
        lock (_lock)
        {
            MonitorIndex = monitorIndex;
            ApplyMonitorIndex();
            if (_keyframeFallback != null) _keyframeFallback.MonitorIndex = monitorIndex;
            _encoder.Reset();
        }
    }

    private void ApplyMonitorIndex()
    {
        switch (_source)
        {
            case DxgiScreenSource dxgi: dxgi.MonitorIndex = MonitorIndex; break;
            case GdiScreenSource gdi: gdi.MonitorIndex = MonitorIndex; break;
        }
    }

    /// <summary>
    /// Picks the frame encoder from the pinned codec and the probe results. Returns null when the
    /// current encoder should stay (or when a pinned H.264 variant is not available).
    /// </summary>
    private IFrameEncoder? SelectEncoder(string? videoCodecPin, CapabilityProbe probe)
    {
        switch (videoCodecPin)
        {
            // A pinned H.264 variant that is not allowed falls back to JPEG, like the Auto order.
            case "JPEG":
            case "MF-HW" or "MF-SW" when !_h264Allowed:
                return _encoder is JpegDeltaEncoder ? null : new JpegDeltaEncoder();
            case "MF-HW":
                // A pinned H.264 variant that is not available returns null, so the current
                // encoder, whichever it is, stays.
                return _h264Allowed && probe.HardwareH264Encode ? new H264Encoder(preferHardware: true) : null;
            case "MF-SW":
                return _h264Allowed && probe.SoftwareH264Encode ? new H264Encoder(preferHardware: false) : null;
            // This pin selects JPEG.
            case "OpenH264":
                return _encoder is JpegDeltaEncoder ? null : new JpegDeltaEncoder();
            default:
                break;  // "Auto"
        }

        // Auto order: hardware H.264, then software H.264, then JPEG. An encoder already matching
        // the choice is kept.
        if (_h264Allowed && probe.HardwareH264Encode)
            return _encoder is H264Encoder hw && hw.PrefersHardware ? null : new H264Encoder(preferHardware: true);
        if (_h264Allowed && probe.SoftwareH264Encode)
            return _encoder is H264Encoder sw && !sw.PrefersHardware ? null : new H264Encoder(preferHardware: false);
        return _encoder is JpegDeltaEncoder ? null : new JpegDeltaEncoder();
    }

    /// <summary>
    /// Reports a frame that failed to capture or encode. Failures are logged at most once per
    /// <see cref="FailureLogInterval"/>. After <see cref="FailuresBeforeDemote"/> failures in a row
    /// the faulting part of the chain is demoted for the session: capture from DXGI to GDI,
    /// frame codec from H.264 to JPEG.
    /// </summary>
    public void NoteCaptureFailure(Exception ex)
    {
        lock (_lock)
        {
            _failuresSinceLog++;
            var now = DateTime.UtcNow;
            // The first failure is logged at once. The count includes failures suppressed since
            // the last log, e.g. ×40 after 40 failures within 5 s.
            if (now - _lastFailureLogUtc >= FailureLogInterval)
            {
                _lastFailureLogUtc = now;
                // The wrapper exceptions carry the original as InnerException; that is what gets
                // logged.
                var cause = ex.InnerException ?? ex;
                DebugLog.Write("Codec", $"capture/encode failed ×{_failuresSinceLog}: {cause.GetType().Name} {cause.Message}");
                _failuresSinceLog = 0;
            }

            if (ex is FrameEncoderException) { if (++_encoderFailures < FailuresBeforeDemote) return; _encoderFailures = 0; DemoteEncoderToJpeg("repeated encoder failures"); return; }
            // Everything that is not an encoder failure, including unwrapped exceptions, counts
            // against the source.
            if (++_sourceFailures < FailuresBeforeDemote) return;
            _sourceFailures = 0;
            DemoteSourceToGdi("repeated capture failures");
        }
    }

    private void DemoteSourceToGdi(string why)
    {
        // Once on GDI there is nothing left to demote; the counter just cycles.
        if (_source is GdiScreenSource) return;
        _source.Dispose();
        _source = new GdiScreenSource();
        ApplyMonitorIndex();
        DebugLog.Write("Codec", "demoted capture backend to GDI for this session: " + why);
    }

    private void DemoteEncoderToJpeg(string why)
    {
        if (_encoder is JpegDeltaEncoder) return;
        if (_encoder is H264Encoder h264) h264.ConfigAvailable -= OnH264ConfigAvailable;
        (_encoder as IDisposable)?.Dispose();
        _encoder = new JpegDeltaEncoder();
        DebugLog.Write("Codec", "demoted encoder to JPEG for this session: " + why);
    }

    public (double settingsMs, double encodeMs) LastFrameTiming => _encoder.LastFrameTiming;

    public bool IsUsingH264 { get { lock (_lock) return _encoder is H264Encoder; } }

    public (int Width, int Height) LastKnownSize
    {
        get { lock (_lock) return _source.CurrentSize; }
    }
}
