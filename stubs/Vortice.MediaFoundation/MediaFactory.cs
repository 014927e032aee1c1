// Stand-in for Windows Media Foundation (Vortice.MediaFoundation is not served here).
// Holds MediaFactory, the Media Foundation start-up and factory functions that the callers use.
// This machine has no Media Foundation, so every call fails the way a missing mfplat.dll would.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>Media Foundation functions (mfapi.h, mfreadwrite.h); each one throws here.</summary>
public static class MediaFactory
{
    /// <summary>HRESULT_FROM_WIN32(ERROR_MOD_NOT_FOUND): the Media Foundation DLLs are missing.</summary>
    private static readonly Result ModuleNotFound = unchecked((int)0x8007007E);

    /// <summary>MFStartup.</summary>
    public static Result MFStartup(bool fastStartup) => throw Unavailable();

    /// <summary>MFTEnumEx: the activation objects of the matching transforms.</summary>
    public static InterfaceArray<IMFActivate> MFTEnumEx(Guid category, uint flags, RegisterTypeInfo inputType, RegisterTypeInfo outputType) => throw Unavailable();

    /// <summary>MFCreateMediaType.</summary>
    public static IMFMediaType MFCreateMediaType() => throw Unavailable();

    /// <summary>MFCreateSample.</summary>
    public static IMFSample MFCreateSample() => throw Unavailable();

    /// <summary>MFCreateMemoryBuffer.</summary>
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Unavailable();

    /// <summary>MFCreateAttributes.</summary>
    public static IMFAttributes MFCreateAttributes(int initialSize) => throw Unavailable();

    /// <summary>MFCreateSinkWriterFromURL.</summary>
    public static IMFSinkWriter MFCreateSinkWriterFromURL(string outputUrl, IMFByteStream? byteStream, IMFAttributes? attributes) => throw Unavailable();

    private static SharpGenException Unavailable() =>
        new(ModuleNotFound, "Media Foundation is not available on this machine.", null);
}
