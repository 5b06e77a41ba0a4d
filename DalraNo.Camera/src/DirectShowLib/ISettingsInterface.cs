/*
 * Declares a COM interface, identified by its GUID, for getting and setting parameters;
 * PreserveSig makes each method return its HRESULT instead of throwing.
 */
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    [ComImport, Guid("388EEF20-40CC-4752-A0FF-66AA5C4AF8FA"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISettingsInterface
    {
        [PreserveSig]
        int GetParameter([MarshalAs(UnmanagedType.BStr)] string type, int buffersize, [MarshalAs(UnmanagedType.BStr)] out string value, out int length);
        [PreserveSig]
        int SetParameter(IntPtr pType, IntPtr pValue);
        [PreserveSig]
        int GetParameterSettings(byte[] szResult, int nSize);
    }
}
