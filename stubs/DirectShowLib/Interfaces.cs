// Stand-in for DirectShowLib (the .NET declarations of Windows' DirectShow), which no registry
// serves: only the members this project calls. The COM interfaces keep DirectShow's vtable
// order; the methods the project does not call are held by _VtblGap placeholders.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public static class PinCategory
    {
        public static readonly Guid Capture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid Preview = new Guid("fb6c4282-0353-11d1-905f-0000c0cc16ba");
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
    }

    public enum FilterState { Stopped, Paused, Running }

    public enum CameraControlProperty { Pan, Tilt, Roll, Zoom, Exposure, Iris, Focus }

    [Flags]
    public enum CameraControlFlags { None = 0, Auto = 1, Manual = 2 }

    public enum VMR9Mode { Windowed = 1, Windowless = 2, Renderless = 4 }

    [ComImport, Guid("E436EBB8-524F-11CE-9F53-0020AF0BA770")]
    public class FilterGraphNoThread { }

    [ComImport, Guid("BF87B6E1-8C27-11d0-B3F0-00AA003761C5")]
    public class CaptureGraphBuilder2 { }

    [ComImport, Guid("51b4abf3-748f-4e3b-a276-c828330e926a")]
    public class VideoMixingRenderer9 { }

    [ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBaseFilter { }

    /// <summary>
    /// Only AddFilter, the first vtable slot, is declared here. DirectShowLib's IGraphBuilder
    /// carries all the filter-graph methods, and its IFilterGraph2 derives from it, whereas in this
    /// stub the two interfaces are unrelated types.
    /// </summary>
    [ComImport, Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGraphBuilder
    {
        [PreserveSig]
        int AddFilter([In] IBaseFilter filter, [In, MarshalAs(UnmanagedType.LPWStr)] string name);
    }

    [ComImport, Guid("36b73882-c2c8-11cf-8b46-00805f6cef60"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFilterGraph2
    {
        void _VtblGap1_15();

        [PreserveSig]
        int AddSourceFilterForMoniker([In] IMoniker moniker, [In] IBindCtx context, [In, MarshalAs(UnmanagedType.LPWStr)] string filterName, out IBaseFilter filter);
    }

    [ComImport, Guid("93E5A4E0-2D50-11d2-ABFA-00A0C9C6E38D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICaptureGraphBuilder2
    {
        [PreserveSig]
        int SetFiltergraph([In] IGraphBuilder graph);

        void _VtblGap1_2();

        [PreserveSig]
        int FindInterface([In, MarshalAs(UnmanagedType.LPStruct)] Guid category, [In, MarshalAs(UnmanagedType.LPStruct)] Guid type,
            [In] IBaseFilter filter, [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object found);

        [PreserveSig]
        int RenderStream([In, MarshalAs(UnmanagedType.LPStruct)] Guid category, [In, MarshalAs(UnmanagedType.LPStruct)] Guid type,
            [In, MarshalAs(UnmanagedType.IUnknown)] object source, [In] IBaseFilter compressor, [In] IBaseFilter renderer);
    }

    [ComImport, Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMediaControl
    {
        [PreserveSig]
        int Run();

        void _VtblGap1_1();

        [PreserveSig]
        int Stop();

        [PreserveSig]
        int GetState([In] int msTimeout, out FilterState state);
    }

    [ComImport, Guid("C6E13370-30AC-11d0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAMCameraControl
    {
        [PreserveSig]
        int GetRange([In] CameraControlProperty property, out int minimum, out int maximum, out int steppingDelta, out int defaultValue, out CameraControlFlags flags);

        [PreserveSig]
        int Set([In] CameraControlProperty property, [In] int value, [In] CameraControlFlags flags);
    }

    [ComImport, Guid("C6E13340-30AC-11d0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAMStreamConfig
    {
        [PreserveSig]
        int SetFormat([In, MarshalAs(UnmanagedType.LPStruct)] AMMediaType mediaType);

        void _VtblGap1_1();

        [PreserveSig]
        int GetNumberOfCapabilities(out int count, out int size);

        [PreserveSig]
        int GetStreamCaps([In] int index, out AMMediaType mediaType, [In] IntPtr streamConfigCaps);
    }

    [ComImport, Guid("5a804648-4f66-4867-9c43-4f5c822cf1b8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVMRFilterConfig9
    {
        void _VtblGap1_1();

        [PreserveSig]
        int SetNumberOfStreams([In] int max);

        void _VtblGap2_3();

        [PreserveSig]
        int SetRenderingMode([In] VMR9Mode mode);
    }

    [ComImport, Guid("dca3f5df-bb3a-4d03-bd81-84614bfbfa0c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVMRSurfaceAllocatorNotify9
    {
        [PreserveSig]
        int AdviseSurfaceAllocator([In] IntPtr userId, [In] IVMRSurfaceAllocator9 allocator);

        [PreserveSig]
        int SetD3DDevice([In] IntPtr device, [In] IntPtr monitor);

        void _VtblGap1_1();

        [PreserveSig]
        int AllocateSurfaceHelper([In] ref VMR9AllocationInfo allocationInfo, [In, Out] ref int buffers, [In, Out] IntPtr[] surfaces);
    }

    [ComImport, Guid("8d5148ea-3f5d-46cf-9df1-d1b896eedb1f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVMRSurfaceAllocator9
    {
        [PreserveSig]
        int InitializeDevice([In] IntPtr userId, [In] ref VMR9AllocationInfo allocationInfo, [In, Out] ref int buffers);

        [PreserveSig]
        int TerminateDevice([In] IntPtr id);

        [PreserveSig]
        int GetSurface([In] IntPtr userId, [In] int surfaceIndex, [In] int surfaceFlags, out IntPtr surface);

        [PreserveSig]
        int AdviseNotify([In] IVMRSurfaceAllocatorNotify9 notify);
    }

    [ComImport, Guid("69188c61-12a3-40f0-8ffc-342e7b433fd7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVMRImagePresenter9
    {
        [PreserveSig]
        int StartPresenting([In] IntPtr userId);

        [PreserveSig]
        int StopPresenting([In] IntPtr userId);

        [PreserveSig]
        int PresentImage([In] IntPtr userId, [In] ref VMR9PresentationInfo presentationInfo);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DsRect { public int left, top, right, bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct VMR9AllocationInfo
    {
        public int dwFlags;
        public int dwWidth;
        public int dwHeight;
        public int Format;
        public int Pool;
        public int MinBuffers;
        public System.Drawing.Size szAspectRatio;
        public System.Drawing.Size szNativeSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VMR9PresentationInfo
    {
        public int dwFlags;
        public IntPtr lpSurf;
        public long rtStart;
        public long rtEnd;
        public System.Drawing.Size szAspectRatio;
        public DsRect rcSrc;
        public DsRect rcDst;
        public int dwReserved1;
        public int dwReserved2;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        [MarshalAs(UnmanagedType.Bool)] public bool fixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)] public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr unkPtr;
        public int formatSize;
        public IntPtr formatPtr;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int ImageSize;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public DsRect SrcRect;
        public DsRect TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader;
    }

    public static class DsUtils
    {
        /// <summary>
        /// Frees what a media type points to: its format block and its object.
        /// </summary>
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType == null) return;
            if (mediaType.formatSize != 0 && mediaType.formatPtr != IntPtr.Zero)
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
            mediaType.formatSize = 0;
            mediaType.formatPtr = IntPtr.Zero;
            if (mediaType.unkPtr != IntPtr.Zero)
                Marshal.Release(mediaType.unkPtr);
            mediaType.unkPtr = IntPtr.Zero;
        }
    }

    public static class DsError
    {
        /// <summary>
        /// In this stub, every negative HRESULT throws a COMException with a fixed-form message.
        /// DirectShowLib's DsError takes the message from DirectShow's error text and, where there
        /// is none, passes the code to Marshal.ThrowExceptionForHR, which can throw other exception
        /// types.
        /// </summary>
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
                throw new COMException($"DirectShow error 0x{hr:X8}", hr);
        }
    }
}
