/*
 * Declares the Direct3D 9 interop the allocator uses. The enums and structs are laid out
 * sequentially to match native memory. The Direct3D9 class imports Direct3DCreate9Ex from d3d9.dll
 * and two user32 functions. It calls three IDirect3D9Ex methods by reading their function pointers
 * from the object's vtable. Each wrapper fixes the adapter at 0, the default adapter, and the
 * device type at HAL. Each returns the raw HRESULT, which is negative on failure.
 */
using System;
using System.Runtime.InteropServices;

namespace DalraNo.Camera
{
    /// <summary>
    /// Direct3D 9 surface formats; the numbers are Direct3D's own.
    /// </summary>
    public enum D3DFORMAT
    {
        D3DFMT_UNKNOWN = 0,
        D3DFMT_R8G8B8 = 20,
        D3DFMT_A8R8G8B8 = 21,
        D3DFMT_X8R8G8B8 = 22,
        D3DFMT_R5G6B5 = 23,
        D3DFMT_X1R5G5B5 = 24,
        D3DFMT_A1R5G5B5 = 25,
        D3DFMT_D24S8 = 75,
        D3DFMT_D16 = 80,
        D3DFMT_UYVY = 0x59565955,
        D3DFMT_YUY2 = 0x32595559,
    }

    public enum D3DSCANLINEORDERING
    {
        D3DSCANLINEORDERING_UNKNOWN = 0,
        D3DSCANLINEORDERING_PROGRESSIVE = 1,
        D3DSCANLINEORDERING_INTERLACED = 2,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D3DVSHADERCAPS2_0
    {
        public int Caps;
        public int DynamicFlowControlDepth;
        public int NumTemps;
        public int StaticFlowControlDepth;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D3DPSHADERCAPS2_0
    {
        public int Caps;
        public int DynamicFlowControlDepth;
        public int NumTemps;
        public int StaticFlowControlDepth;
        public int NumInstructionSlots;
    }

    /// <summary>
    /// Field order and sizes must match the native struct. BOOL members are 4-byte ints, and
    /// hDeviceWindow is pointer-sized, so the layout differs between 32-bit and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct D3DPRESENT_PARAMETERS
    {
        public uint BackBufferWidth;
        public uint BackBufferHeight;
        public D3DFORMAT BackBufferFormat;
        public uint BackBufferCount;
        public int MultiSampleType;
        public uint MultiSampleQuality;
        public int SwapEffect;
        public IntPtr hDeviceWindow;
        public int Windowed;
        public int EnableAutoDepthStencil;
        public D3DFORMAT AutoDepthStencilFormat;
        public uint Flags;
        public uint FullScreen_RefreshRateInHz;
        public uint PresentationInterval;
    }

    /// <summary>
    /// The Direct3D 9 calls the allocator makes: the d3d9 library's entry point, and methods of
    /// its COM objects called through their vtables.
    /// </summary>
    internal static class Direct3D9
    {
        internal const int D3D_SDK_VERSION = 32;
        /// <summary>
        /// Slots are indexes into the vtable counted from its first entry. Method turns them into
        /// byte offsets.
        /// </summary>
        private const int GetAdapterDisplayModeSlot = 8;
        private const int GetDeviceCapsSlot = 14;
        private const int CreateDeviceExSlot = 20;
        internal const int D3DDEVCAPS_HWTRANSFORMANDLIGHT = 0x10000;
        internal const int D3DCREATE_SOFTWARE_VERTEXPROCESSING = 0x20;
        internal const int D3DCREATE_HARDWARE_VERTEXPROCESSING = 0x40;
        internal const int D3DCREATE_MULTITHREADED = 0x4;
        internal const int D3DCREATE_FPU_PRESERVE = 0x2;
        internal const int D3DSWAPEFFECT_DISCARD = 1;

        [DllImport("d3d9.dll")]
        internal static extern int Direct3DCreate9Ex(int sdkVersion, out IntPtr direct3D);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        internal static extern IntPtr MonitorFromWindow(IntPtr window, int flags);

        /// <summary>
        /// Each delegate takes the COM object itself as its first argument, because a COM method
        /// receives its this pointer explicitly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetAdapterDisplayModeFn(IntPtr self, uint adapter, out D3DDISPLAYMODE mode);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetDeviceCapsFn(IntPtr self, uint adapter, D3DDEVTYPE type, out D3DCAPS9 caps);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateDeviceExFn(IntPtr self, uint adapter, D3DDEVTYPE type, IntPtr focusWindow, int behaviorFlags,
            ref D3DPRESENT_PARAMETERS parameters, IntPtr fullscreenMode, out IntPtr device);

        /// <summary>
        /// A COM object's first pointer-sized word points to its vtable, and the method sits at
        /// slot × IntPtr.Size. For example, CreateDeviceExSlot 20 is read at byte 160 in a 64-bit
        /// process and byte 80 in a 32-bit one.
        /// </summary>
        private static T Method<T>(IntPtr comObject, int slot) where T : Delegate
        {
            var vtable = Marshal.ReadIntPtr(comObject);
            return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vtable, slot * IntPtr.Size));
        }

        internal static int GetAdapterDisplayMode(IntPtr direct3D, out D3DDISPLAYMODE mode)
            => Method<GetAdapterDisplayModeFn>(direct3D, GetAdapterDisplayModeSlot)(direct3D, 0, out mode);

        internal static int GetDeviceCaps(IntPtr direct3D, out D3DCAPS9 caps)
            => Method<GetDeviceCapsFn>(direct3D, GetDeviceCapsSlot)(direct3D, 0, D3DDEVTYPE.D3DDEVTYPE_HAL, out caps);

        /// <summary>
        /// IntPtr.Zero is passed for the full-screen display mode, which a windowed device does not
        /// use.
        /// </summary>
        internal static int CreateDeviceEx(IntPtr direct3D, IntPtr window, int behaviorFlags, ref D3DPRESENT_PARAMETERS parameters, out IntPtr device)
            => Method<CreateDeviceExFn>(direct3D, CreateDeviceExSlot)(direct3D, 0, D3DDEVTYPE.D3DDEVTYPE_HAL, window, behaviorFlags, ref parameters, IntPtr.Zero, out device);
    }
}
