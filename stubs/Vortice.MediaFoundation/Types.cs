// Stand-in for Windows Media Foundation (Vortice.MediaFoundation is not served here).
// Holds the enums and structs of the transform calls, with the values of mftransform.h and
// mfobjects.h.
namespace Vortice.MediaFoundation;

/// <summary>MFT_MESSAGE_TYPE.</summary>
public enum TMessageType
{
    MessageCommandFlush = 0,
    MessageNotifyBeginStreaming = 0x10000000,
    MessageNotifyEndOfStream = 0x10000002,
    MessageNotifyStartOfStream = 0x10000003,
}

/// <summary>_MFT_PROCESS_OUTPUT_FLAGS.</summary>
[Flags]
public enum ProcessOutputFlags
{
    None = 0,
}

/// <summary>MFVideoInterlaceMode.</summary>
public enum VideoInterlaceMode
{
    Progressive = 2,
}

/// <summary>MFT_REGISTER_TYPE_INFO: a major type and subtype.</summary>
public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

/// <summary>MFT_OUTPUT_STREAM_INFO.</summary>
public struct OutputStreamInfo
{
    /// <summary>MFT_OUTPUT_STREAM_* flags.</summary>
    public int Flags;
    /// <summary>Minimum output buffer size in bytes.</summary>
    public int Size;
}

/// <summary>MFT_OUTPUT_DATA_BUFFER.</summary>
public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
}
