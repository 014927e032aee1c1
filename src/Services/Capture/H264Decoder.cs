/*
 * Decodes Annex-B H.264 access units into BGRA pixels through the first Media Foundation decoder
 * transform that enumerates as accepting H.264 and producing NV12. Create starts Media Foundation
 * once per process, activates that transform, sets the H.264 input type, picks an NV12 output type
 * and starts streaming. SetConfig feeds parameter sets and drains. DecodeToBgra feeds one frame,
 * pulls at most one output sample, rereads the negotiated size and converts the NV12 planes into a
 * reused BGRA buffer. LastResultWasPending separates decoder buffering from failure, and Flush and
 * Dispose send the flush and end-of-stream messages.
 */
using System;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;
using SharpGen.Runtime;

namespace BranoMex.Services.Capture;

/// <summary>
/// Media Foundation H.264 decoder (wire frames are Annex-B
/// NAL units). Windows-only. Decodes to NV12 and converts to BGRA.
/// </summary>
public sealed class H264Decoder : IH264Decoder
{
    /// <summary>
    /// Set to true only when ProcessOutput reports need-more-input, and cleared at the start of
    /// each DecodeToBgra and in its catch, so a caller can tell a null from buffering apart from a
    /// null from an error.
    /// </summary>
    public bool LastResultWasPending { get; private set; }

    private IMFTransform? _transform;
    // Negotiated output size, read from the decoder's current output type.
    private int _outputWidth;
    private int _outputHeight;
    /// <summary>
    /// Reused while the frame size stays the same; DecodeToBgra returns this same array, so a
    /// caller's earlier result is overwritten by the next decode.
    /// </summary>
    private byte[]? _bgraBuffer;
    /// <summary>
    /// Static, so Media Foundation startup is shared by every instance and Probe.
    /// </summary>
    private static bool _mfStarted;

    // Verbose diagnostics so a dark viewer explains itself.
    public static Action<string>? Diagnostics;

    /// <summary>
    /// Compared against result.Code from ProcessOutput in DrainOutput.
    /// </summary>
    private const int MfETransformStreamChange = -1072861855;
    private const int MfETransformNeedMoreInput = -1072861838;
    // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES
    private const int MftOutputStreamProvidesSamples = 0x100;

    /// <summary>
    /// Private so instances come only from Create, which configures the transform before returning.
    /// </summary>
    private H264Decoder() { }

    /// <summary>
    /// Enumerates the same category and type pair as CreateTransform and returns true at the first
    /// match; any exception, including a startup failure, gives false so callers can fall back
    /// without catching.
    /// </summary>
    public static bool Probe()
    {
        try
        {
            EnsureMFStarted();
            var category = TransformCategoryGuids.VideoDecoder;
            const uint flags = 0x40; // MFT_ENUM_FLAG_SORTANDFILTER
            var inputInfo = new RegisterTypeInfo
            {
                GuidMajorType = MediaTypeGuids.Video,
                GuidSubtype = VideoFormatGuids.H264,
            };
            var outputInfo = new RegisterTypeInfo
            {
                GuidMajorType = MediaTypeGuids.Video,
                GuidSubtype = VideoFormatGuids.NV12,
            };
            using var activates = MFTEnumEx(category, flags, inputInfo, outputInfo);
            foreach (var _ in activates)
            {
                return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Throws if no decoder transform is found or startup fails.
    /// </summary>
    public static IH264Decoder Create()
    {
        EnsureMFStarted();
        var decoder = new H264Decoder();
        decoder.CreateTransform();
        return decoder;
    }

    private static void EnsureMFStarted()
    {
        if (_mfStarted)
        {
            return;
        }
        // CheckError throws on failure, leaving _mfStarted false so a later call retries startup.
        MFStartup(true).CheckError();
        _mfStarted = true;
    }

    private void CreateTransform()
    {
        var category = TransformCategoryGuids.VideoDecoder;
        const uint flags = 0x40; // MFT_ENUM_FLAG_SORTANDFILTER
        var inputInfo = new RegisterTypeInfo
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = VideoFormatGuids.H264,
        };
        var outputInfo = new RegisterTypeInfo
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = VideoFormatGuids.NV12,
        };
        using var activates = MFTEnumEx(category, flags, inputInfo, outputInfo);
        IMFActivate? activate = null;
        // Only the first enumerated activate is used; with the sort-and-filter flag that is the
        // enumerator's preferred entry.
        foreach (var candidate in activates)
        {
            activate = candidate;
            break;
        }
        if (activate is null)
        {
            throw new InvalidOperationException("No H.264 decoder MFT available on this system.");
        }
        if (Diagnostics is not null)
        {
            try
            {
                Diagnostics($"MFT: {activate.GetString(TransformAttributeKeys.MftFriendlyNameAttribute)}");
            }
            catch
            {
                Diagnostics("MFT name unavailable");
            }
        }
        _transform = activate.ActivateObject<IMFTransform>();

        using var inputType = MFCreateMediaType();
        inputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        inputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
        // The input type carries only major type and subtype; frame size is left for the decoder
        // to learn from the stream.
        _transform.SetInputType(0, inputType, 0);

        // Runs after SetInputType because the output types the decoder offers depend on its input
        // type.
        SelectOutputType();

        // Low-latency mode (AVLowLatencyMode=1) emits output per
        // input instead of holding samples back. Failure = param
        // unsupported; decode just keeps default behavior.
        try
        {
            using var mftAttributes = _transform.Attributes;
            mftAttributes.Set(CodecApiKeys.AVLowLatencyMode, 1u);
        }
        catch
        {
        }

        // Begin-streaming and start-of-stream are sent before any ProcessInput call.
        _transform.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, UIntPtr.Zero);
        _transform.ProcessMessage(TMessageType.MessageNotifyStartOfStream, UIntPtr.Zero);
    }

    /// <summary>
    /// Any picture drained here is discarded; a need-more-input result sets LastResultWasPending,
    /// which the next DecodeToBgra clears.
    /// </summary>
    public void SetConfig(byte[] annexBConfig)
    {
        // SPS+PPS: fed as a normal input (Annex-B NALs with start codes).
        FeedInput(annexBConfig);
        DrainOutput();
    }

    public byte[]? DecodeToBgra(byte[] annexBFrame, out int width, out int height)
    {
        width = 0;
        height = 0;
        LastResultWasPending = false;
        if (_transform is null)
        {
            return null;
        }
        try
        {
            // One input is followed by one output attempt, so a decoder that holds frames back
            // yields a pending null rather than a picture.
            FeedInput(annexBFrame);
            var nv12 = DrainOutput();
            if (nv12 is null)
            {
                if (!LastResultWasPending)
                {
                    Diagnostics?.Invoke("no output sample");
                }
                return null;
            }
            // Reread after each output because a stream change inside DrainOutput may have
            // renegotiated the size.
            ReadOutputSize();
            if (_outputWidth <= 0 || _outputHeight <= 0)
            {
                Diagnostics?.Invoke($"output type has no size ({_outputWidth}x{_outputHeight})");
                return null;
            }
            width = _outputWidth;
            height = _outputHeight;
            return ConvertNv12ToBgra(nv12, width, height);
        }
        catch (Exception ex)
        {
            LastResultWasPending = false;
            Diagnostics?.Invoke($"threw {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private void FeedInput(byte[] annexB)
    {
        // The buffer is sized to the payload, and CurrentLength is set after copying because a
        // fresh buffer reports zero valid bytes.
        using var buffer = MFCreateMemoryBuffer(annexB.Length);
        buffer.Lock(out nint data, out int maxLength, out int _);
        try
        {
            Marshal_Copy(annexB, data);
        }
        finally
        {
            buffer.Unlock();
        }
        buffer.CurrentLength = annexB.Length;
        using var sample = MFCreateSample();
        sample.AddBuffer(buffer);
        _transform!.ProcessInput(0, sample, 0);
    }

    private static unsafe void Marshal_Copy(byte[] src, nint dest)
    {
        fixed (byte* fixedSrc = src)
        {
            System.Buffer.MemoryCopy(fixedSrc, (void*)dest, src.Length, src.Length);
        }
    }

    private byte[]? DrainOutput()
    {
        var streamInfo = _transform!.GetOutputStreamInfo(0);
        // When this flag is set the transform allocates its own output sample, so a null sample is
        // passed in OutputDataBuffer.
        var decoderProvidesSamples = (streamInfo.Flags & MftOutputStreamProvidesSamples) != 0;

        IMFSample? outputSample = null;
        IMFMediaBuffer? outputBuffer = null;
        try
        {
            if (!decoderProvidesSamples)
            {
                // Math.Max keeps the buffer at least one byte when the stream info reports a size
                // of zero.
                outputBuffer = MFCreateMemoryBuffer(Math.Max(1, streamInfo.Size));
                outputSample = MFCreateSample();
                outputSample.AddBuffer(outputBuffer);
            }

            var outputData = new OutputDataBuffer { StreamID = 0, Sample = outputSample! };
            var result = _transform.ProcessOutput(ProcessOutputFlags.None, 1, ref outputData, out _);
            // MF_E_TRANSFORM_STREAM_CHANGE: renegotiate the output type and
            // retry a few times.
            for (var attempt = 0; result.Code == MfETransformStreamChange && attempt < 3; attempt++)
            {
                Diagnostics?.Invoke("stream change -> selecting output type");
                SelectOutputType();
                if (!decoderProvidesSamples)
                {
                    outputBuffer?.Dispose();
                    outputSample?.Dispose();
                    streamInfo = _transform.GetOutputStreamInfo(0);
                    outputBuffer = MFCreateMemoryBuffer(Math.Max(1, streamInfo.Size));
                    outputSample = MFCreateSample();
                    outputSample.AddBuffer(outputBuffer);
                }
                outputData = new OutputDataBuffer { StreamID = 0, Sample = outputSample! };
                result = _transform.ProcessOutput(ProcessOutputFlags.None, 1, ref outputData, out _);
            }
            if (result.Code == MfETransformNeedMoreInput)
            {
                // Legitimate while the decoder is still buffering inputs.
                LastResultWasPending = true;
                return null;
            }
            if (result.Failure)
            {
                Diagnostics?.Invoke($"ProcessOutput 0x{result.Code:X8}");
                return null;
            }

            var resultSample = outputData.Sample;
            if (resultSample is null)
            {
                return null;
            }
            // If the MFT returned a different sample (provides-samples MFT),
            // dispose the returned one after reading it.
            IMFSample? owning = (outputSample is not null && resultSample.NativePointer == outputSample.NativePointer) ? null : resultSample;
            try
            {
                // Flattens a multi-buffer sample so a single copy of length bytes covers the whole
                // picture.
                using var contiguous = resultSample.ConvertToContiguousBuffer();
                contiguous.Lock(out nint ptr, out _, out int length);
                try
                {
                    var nv12 = new byte[length];
                    Marshal.Copy(ptr, nv12, 0, length);
                    return nv12;
                }
                finally
                {
                    contiguous.Unlock();
                }
            }
            finally
            {
                owning?.Dispose();
            }
        }
        finally
        {
            outputBuffer?.Dispose();
            outputSample?.Dispose();
        }
    }

    /// <summary>
    /// Walks output types by index until an NV12 one is accepted; an exception from
    /// GetOutputAvailableType ends the walk, and if no NV12 type is found the current output type
    /// is left as it was.
    /// </summary>
    private void SelectOutputType()
    {
        var index = 0;
        while (true)
        {
            IMFMediaType available;
            try
            {
                available = _transform!.GetOutputAvailableType(0, index);
            }
            catch
            {
                break;
            }
            if (available is null)
            {
                return;
            }
            var selected = false;
            using (available)
            {
                try
                {
                    var subtype = available.GetGUID(MediaTypeAttributeKeys.Subtype);
                    if (subtype == VideoFormatGuids.NV12)
                    {
                        _transform!.SetOutputType(0, available, 0);
                        selected = true;
                    }
                }
                catch
                {
                    // Skip this entry.
                }
            }
            if (selected)
            {
                ReadOutputSize();
                Diagnostics?.Invoke($"output type set, {_outputWidth}x{_outputHeight}");
                return;
            }
            index++;
        }
    }

    private void ReadOutputSize()
    {
        // Pull the negotiated size from the actual output type.
        try
        {
            using var currentType = _transform!.GetOutputCurrentType(0);
            var frameSize = currentType.GetUInt64(MediaTypeAttributeKeys.FrameSize);
            // The frame-size attribute packs width in the high 32 bits and height in the low 32
            // bits; 1920x1080 is stored as (1920 << 32) | 1080.
            var w = (int)(frameSize >> 32);
            var h = (int)(frameSize & 0xFFFFFFFF);
            // A zero width or height keeps the previously read size.
            if (w > 0 && h > 0)
            {
                _outputWidth = w;
                _outputHeight = h;
            }
        }
        catch
        {
        }
    }

    // NV12 → BGRA through the shared color conversion kernel.
    private unsafe byte[] ConvertNv12ToBgra(byte[] nv12, int width, int height)
    {
        // Four bytes per pixel; 1920x1080 gives 8,294,400 bytes.
        var byteCount = width * height * 4;
        if (_bgraBuffer is null || _bgraBuffer.Length != byteCount)
        {
            _bgraBuffer = new byte[byteCount];
        }
        var lumaSize = width * height;
        // NV12 is a full-size Y plane followed by an interleaved UV plane at half width and half
        // height, so 1920x1080 needs 2,073,600 + 1,036,800 = 3,110,400 bytes; shorter input
        // returns null.
        if (nv12.Length < lumaSize + lumaSize / 2)
        {
            return null!;
        }
        fixed (byte* srcNv12 = nv12)
        fixed (byte* dstBgra = _bgraBuffer)
        {
            // The UV plane starts right after the Y plane, at width*height bytes into the buffer.
            byte* uv = srcNv12 + lumaSize;
            ColorConversion.Nv12ToBgra(srcNv12, uv, width, height, dstBgra);
        }
        return _bgraBuffer;
    }

    public void Flush()
    {
        // Drop H264 reference state at layout seams so the
        // first post-seam frame can't decode against pre-seam frames.
        try
        {
            // The flush command tells the decoder to drop its queued input and output; exceptions
            // are ignored.
            _transform?.ProcessMessage(TMessageType.MessageCommandFlush, UIntPtr.Zero);
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        try
        {
            // End-of-stream is sent before release; failures are ignored so disposal still
            // proceeds.
            _transform?.ProcessMessage(TMessageType.MessageNotifyEndOfStream, UIntPtr.Zero);
        }
        catch
        {
        }
        _transform?.Dispose();
        // Cleared so a later DecodeToBgra returns null instead of calling a released transform.
        _transform = null;
    }
}
