/*
 * Declares COM interfaces by GUID so managed code can call or implement them through IUnknown
 * vtables. PreserveSig keeps each method returning its HRESULT as an int, so failures do not
 * become exceptions.
 */
namespace SPICE3Config;

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
[Guid("79eac9d5-bafa-11ce-8c82-00aa004ba90b")]
public interface IWindowForBindingUI
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.I4)]
    int GetWindow([In] ref Guid rguidReason, [In] [Out] ref nint phwnd);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
[Guid("79eac9d7-bafa-11ce-8c82-00aa004ba90b")]
public interface IHttpSecurity
{
    /// <summary>
    /// GetWindow is declared again here because ComImport interfaces do not inherit slots, so the
    /// method order must match the native vtable.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.I4)]
    int GetWindow([In] ref Guid rguidReason, [In] [Out] ref nint phwnd);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int OnSecurityProblem([In] [MarshalAs(UnmanagedType.U4)] uint dwProblem);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
public interface UCOMIServiceProvider
{
    /// <summary>
    /// Sends the requested interface back as a raw pointer in ppvObject.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.I4)]
    int QueryService([In] ref Guid guidService, [In] ref Guid riid, out nint ppvObject);
}
