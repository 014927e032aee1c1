// Stand-in for Windows Media Foundation (Vortice.MediaFoundation is not served here).
// Holds the COM interfaces that the callers use, with only the members they call. They are
// abstract: no instance can be obtained, because every MediaFactory call throws.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>IMFAttributes: a key/value store keyed by GUID.</summary>
public abstract class IMFAttributes : ComObject
{
    public abstract void Set<T>(Guid guidKey, T value);
    public abstract Guid GetGUID(Guid guidKey);
    public abstract uint GetUInt32(Guid guidKey);
    public abstract ulong GetUInt64(Guid guidKey);
    public abstract string GetString(Guid guidKey);
}

/// <summary>IMFMediaType.</summary>
public abstract class IMFMediaType : IMFAttributes;

/// <summary>IMFActivate: creates the object it stands for.</summary>
public abstract class IMFActivate : IMFAttributes
{
    public abstract T ActivateObject<T>() where T : ComObject;
}

/// <summary>IMFSample: media buffers with a time stamp.</summary>
public abstract class IMFSample : IMFAttributes
{
    /// <summary>Presentation time in 100 ns units.</summary>
    public abstract long SampleTime { get; set; }
    /// <summary>Duration in 100 ns units.</summary>
    public abstract long SampleDuration { get; set; }
    public abstract void AddBuffer(IMFMediaBuffer buffer);
    public abstract IMFMediaBuffer ConvertToContiguousBuffer();
}

/// <summary>IMFMediaBuffer: a block of memory.</summary>
public abstract class IMFMediaBuffer : ComObject
{
    /// <summary>Number of valid bytes.</summary>
    public abstract int CurrentLength { get; set; }
    public abstract void Lock(out nint buffer, out int maxLength, out int currentLength);
    public abstract void Unlock();
}

/// <summary>IMFByteStream.</summary>
public abstract class IMFByteStream : ComObject;

/// <summary>IMFTransform: a Media Foundation transform (MFT) such as an encoder or decoder.</summary>
public abstract class IMFTransform : ComObject
{
    public abstract IMFAttributes Attributes { get; }
    public abstract OutputStreamInfo GetOutputStreamInfo(int outputStreamID);
    public abstract IMFMediaType GetOutputAvailableType(int outputStreamID, int typeIndex);
    public abstract void SetInputType(int inputStreamID, IMFMediaType type, int flags);
    public abstract void SetOutputType(int outputStreamID, IMFMediaType type, int flags);
    public abstract IMFMediaType GetOutputCurrentType(int outputStreamID);
    public abstract void ProcessMessage(TMessageType message, UIntPtr param);
    public abstract void ProcessInput(int inputStreamID, IMFSample sample, int flags);
    /// <summary>Returns the HRESULT, such as MF_E_TRANSFORM_NEED_MORE_INPUT, instead of throwing.</summary>
    public abstract Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status);
}

/// <summary>IMFSinkWriter: writes samples to a media file.</summary>
public abstract class IMFSinkWriter : ComObject
{
    public abstract int AddStream(IMFMediaType targetMediaType);
    public abstract void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters);
    public abstract void BeginWriting();
    public abstract void WriteSample(int streamIndex, IMFSample sample);
#pragma warning disable CS0465 // The COM method IMFSinkWriter::Finalize, not a destructor.
    public abstract void Finalize();
#pragma warning restore CS0465
}
