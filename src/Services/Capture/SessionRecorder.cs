/*
 * Records an already-encoded H.264 stream into an MP4 file through the Media Foundation sink
 * writer, passing samples through unchanged because the input and output media types are the same.
 * Callers use Begin to pick the path, SubmitConfig to hand over the parameter-set bytes, and
 * SubmitFrame for each unit. The writer is created on the first keyframe that arrives after a
 * config was submitted, and earlier frames are dropped. Stop finalizes the file; any start or
 * write error tears the writer down, clears OutputPath and raises Failed with a localized message.
 */
using Vortice.MediaFoundation;
using System.Runtime.InteropServices;

namespace BranoMex.Services.Capture;

/// <summary>
/// Writes a MP4 (H.264) file from the agent's already-encoded H.264 frames, using Windows'
/// built-in Media Foundation (via the Vortice.MediaFoundation sink writer) — no bundled video
/// codec is required.
/// </summary>
public sealed class SessionRecorder : System.IDisposable
{
    private IMFSinkWriter? _writer;
    private int _videoStreamIndex = -1;
    private bool _started;
    private long _firstTimestamp100ns = -1L;
    /// <summary>
    /// Because this is static, Media Foundation start-up runs once per process and is shared by
    /// every recorder instance.
    /// </summary>
    private static bool _mfStarted;

    /// <summary>
    /// This is true from Begin until Stop or a failure, even while no keyframe has arrived and no
    /// file exists yet.
    /// </summary>
    public bool IsRecording => OutputPath != null;
    public string? OutputPath { get; private set; }
    public event System.Action<string>? Failed;

    public void Begin(string outputDirectory)
    {
        // Calling Stop first finalizes any recording in progress, so a second Begin closes the
        // earlier file before a new path is chosen.
        Stop();
        System.IO.Directory.CreateDirectory(outputDirectory);
        OutputPath = System.IO.Path.Combine(outputDirectory, $"BranoMex-{System.DateTime.Now:yyyyMMdd-HHmmss}.mp4");
        _started = false;
        _firstTimestamp100ns = -1L;
    }

    private byte[]? _pendingConfig;
    private int _width, _height;

    public void SubmitConfig(byte[] annexBConfig) => _pendingConfig = annexBConfig;

    public void SubmitFrame(byte[] annexBUnit, int width, int height, bool isKeyframe, long timestamp100ns)
    {
        if (OutputPath == null)
        {
            return;
        }
        if (!_started)
        {
            if (!isKeyframe)
            {
                return; // wait for the first keyframe so the file is decodable from the start
            }
            _width = width;
            _height = height;
            // With no config submitted yet, this returns false without clearing OutputPath, so the
            // next keyframe tries again. An exception instead clears OutputPath, after which later
            // frames return early.
            if (!TryStartWriter(timestamp100ns))
            {
                return;
            }
            _started = true;
        }

        WriteSample(annexBUnit, timestamp100ns);
    }

    private bool TryStartWriter(long keyframeTimestamp100ns)
    {
        if (_pendingConfig == null || OutputPath == null)
        {
            return false;
        }
        try
        {
            EnsureMFStarted();
            using var attributes = MediaFactory.MFCreateAttributes(1);
            attributes.Set(SinkWriterAttributeKeys.DisableThrottling, true);
            _writer = MediaFactory.MFCreateSinkWriterFromURL(OutputPath, null, attributes);

            using var outputType = MediaFactory.MFCreateMediaType();
            outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            outputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            outputType.Set(MediaTypeAttributeKeys.AvgBitrate, 4_000_000u);
            // PackSize puts the first value in the high 32 bits, so 1920x1080 becomes (1920 << 32)
            // | 1080. The frame rate is declared as 30/1, but each sample's time comes from the
            // caller's timestamps.
            outputType.Set(MediaTypeAttributeKeys.FrameSize, PackSize(_width, _height));
            outputType.Set(MediaTypeAttributeKeys.FrameRate, PackSize(30, 1));
            outputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            outputType.Set(MediaTypeAttributeKeys.PixelAspectRatio, PackSize(1, 1));
            _videoStreamIndex = _writer.AddStream(outputType);

            _writer.SetInputMediaType(_videoStreamIndex, outputType, null);
            _writer.BeginWriting();

            // Write the pending SPS/PPS as the first sample, ahead of the first keyframe and at
            // its time, so the keyframe's time is the file's origin.
            WriteSample(_pendingConfig, keyframeTimestamp100ns);
            return true;
        }
        catch (System.Exception ex)
        {
            DebugLog.Write("Recording", $"failed to start sink writer: {ex.GetType().Name} {ex.Message}");
            CleanupWriter();
            Failed?.Invoke(Localization.Instance.T("Recording_Error_StartFailed"));
            return false;
        }
    }

    /// <summary>
    /// Writes one H.264 sample by copying the Annex-B bytes straight into an MF sample buffer,
    /// then pushing it to the sink writer. Timestamps are rebased against the first written
    /// sample and never go below 0.
    /// </summary>
    private void WriteSample(byte[] annexB, long timestamp100ns)
    {
        if (_writer == null)
        {
            return;
        }
        try
        {
            if (_firstTimestamp100ns < 0)
            {
                _firstTimestamp100ns = timestamp100ns;
            }
            // Example: if the first sample is at 5,000,000 (0.5 s in 100 ns units), a later one at
            // 5,333,333 is written at 333,333, about 33 ms. A timestamp earlier than the first is
            // clamped to 0.
            long mfTimestamp = System.Math.Max(0, timestamp100ns - _firstTimestamp100ns);
            using var buffer = MediaFactory.MFCreateMemoryBuffer(annexB.Length);
            buffer.Lock(out nint ptr, out _, out _);
            Marshal.Copy(annexB, 0, ptr, annexB.Length);
            buffer.Unlock();
            // CurrentLength must be set after the copy so the sink reads exactly the annexB.Length
            // bytes written.
            buffer.CurrentLength = annexB.Length;

            using var sample = MediaFactory.MFCreateSample();
            sample.AddBuffer(buffer);
            sample.SampleTime = mfTimestamp;
            _writer.WriteSample(_videoStreamIndex, sample);
        }
        catch (System.Exception ex)
        {
            DebugLog.Write("Recording", $"WriteSample failed: {ex.GetType().Name} {ex.Message}");
            // Calling Stop tries to finalize what was already written and clears OutputPath, so
            // SubmitFrame ignores later frames until Begin runs again.
            Stop();
            Failed?.Invoke(Localization.Instance.T("Recording_Error_WriteFailed"));
        }
    }

    public void Stop()
    {
        if (_writer == null)
        {
            OutputPath = null;
            return;
        }
        try
        {
            // A Finalize error is only logged, and cleanup still runs afterwards, so the instance
            // is reset for the next Begin either way.
            _writer.Finalize();
        }
        catch (System.Exception ex)
        {
            DebugLog.Write("Recording", $"Finalize failed: {ex.GetType().Name} {ex.Message}");
        }
        CleanupWriter();
    }

    private void CleanupWriter()
    {
        _writer?.Dispose();
        _writer = null;
        _videoStreamIndex = -1;
        _started = false;
        OutputPath = null;
    }

    private static void EnsureMFStarted()
    {
        if (_mfStarted)
        {
            return;
        }
        MediaFactory.MFStartup(true).CheckError();
        _mfStarted = true;
    }

    private static ulong PackSize(int hi, int lo) => ((ulong)(uint)hi << 32) | (uint)lo;

    public void Dispose() => Stop();
}
