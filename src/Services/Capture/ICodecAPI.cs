/*
 * Declares the COM ICodecAPI interface so managed code can query and set encoder properties. Calls
 * bind by vtable slot rather than by name, so the methods must keep exactly this order. With
 * PreserveSig each method returns the raw HRESULT instead of throwing, so callers must check the
 * int result (0 means S_OK). Parameter values cross the boundary as VARIANTs through
 * UnmanagedType.Struct.
 */
using System.Runtime.InteropServices;

namespace BranoMex.Services.Capture;

/// <summary>
/// IUnknown-based ICodecAPI declaration (vtable ABI: IUnknown's QueryInterface/AddRef/Release
/// followed by the interface's own slots).
/// </summary>
[ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ICodecAPI
{
    [PreserveSig] int IsSupported([In] ref Guid api);
    [PreserveSig] int IsModifiable([In] ref Guid api);
    [PreserveSig] int GetParameterRange([In] ref Guid api,
        [MarshalAs(UnmanagedType.Struct)] out object valueMin,
        [MarshalAs(UnmanagedType.Struct)] out object valueMax,
        [MarshalAs(UnmanagedType.Struct)] out object steppingDelta);
    /// <summary>
    /// The values array arrives as a bare nint plus a count, so the marshaller neither copies nor
    /// frees it.
    /// </summary>
    [PreserveSig] int GetParameterValues([In] ref Guid api, out nint values, out uint valuesCount);
    [PreserveSig] int GetDefaultValue([In] ref Guid api, [MarshalAs(UnmanagedType.Struct)] out object value);
    [PreserveSig] int GetValue([In] ref Guid api, [MarshalAs(UnmanagedType.Struct)] out object value);
    [PreserveSig] int SetValue([In] ref Guid api, [In, MarshalAs(UnmanagedType.Struct)] ref object value);
    [PreserveSig] int RegisterForEvent([In] ref Guid api, nint userData);
    [PreserveSig] int UnregisterForEvent([In] ref Guid api);
    [PreserveSig] int SetAllDefaults();
    [PreserveSig] int SetValueWithNotify([In] ref Guid api,
        [In, MarshalAs(UnmanagedType.Struct)] ref object value,
        out nint changedParams, out uint changedParamCount);
    [PreserveSig] int SetAllDefaultsWithNotify(out nint changedParams, out uint changedParamCount);
    /// <summary>
    /// The stream is passed as a raw interface pointer, so no managed wrapper is created for it.
    /// </summary>
    [PreserveSig] int GetAllSettings(nint stream);
    [PreserveSig] int SetAllSettings(nint stream);
    [PreserveSig] int SetAllSettingsWithNotify(nint stream, out nint changedParams, out uint changedParamCount);
}
