/*
 * Serves the VMR9 in renderless mode. Initialize must run first to create the Direct3D 9 device;
 * without it, AdviseNotify and StartPresenting return E_FAIL. The VMR then passes its notify
 * object to AdviseNotify, which hands over the device. It asks InitializeDevice for surfaces,
 * which the notify allocates, and fetches them through GetSurface. It then calls PresentImage for
 * each frame. _lock guards the surfaces, the notify and the device across these calls and Dispose.
 */
using System;
using System.Runtime.InteropServices;
using DirectShowLib;
using NLog;

namespace DalraNo.Camera
{
    /// <summary>
    /// The VMR9's surface allocator and image presenter in renderless mode: it owns the Direct3D 9
    /// device, allocates the surfaces the VMR asks for, and hands each presented surface and frame
    /// on to the renderer.
    /// </summary>
    [ComVisible(true)]
    public class Vmr9Allocator : ICustomAllocator, IVMRSurfaceAllocator9, IVMRImagePresenter9
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private const int S_OK = 0;
        private const int E_FAIL = unchecked((int)0x80004005);
        private const int MONITOR_DEFAULTTOPRIMARY = 1;

        private readonly object _lock = new object();
        private IntPtr _direct3D = IntPtr.Zero;
        private IntPtr _device = IntPtr.Zero;
        private IntPtr _window = IntPtr.Zero;
        private IVMRSurfaceAllocatorNotify9 _notify;
        /// <summary>
        /// Starts empty rather than null, so GetSurface's bounds check and FreeSurfaces work before
        /// any allocation.
        /// </summary>
        private IntPtr[] _surfaces = new IntPtr[0];
        /// <summary>
        /// The last surface announced. It is reset when surfaces are freed, so the next
        /// PresentImage announces its surface again even if the pointer repeats.
        /// </summary>
        private IntPtr _presentedSurface = IntPtr.Zero;

        public event EventHandler NewAllocatorFrame;
        public event EventHandler<IntPtr> NewAllocatorSurface;

        /// <summary>
        /// Creates the Direct3D 9 device; false where it can't.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                // Every HRESULT below zero counts as failure, and so does a zero object pointer.
                if (Direct3D9.Direct3DCreate9Ex(Direct3D9.D3D_SDK_VERSION, out _direct3D) < 0 || _direct3D == IntPtr.Zero)
                    return false;
                if (Direct3D9.GetAdapterDisplayMode(_direct3D, out var mode) < 0 || Direct3D9.GetDeviceCaps(_direct3D, out var caps) < 0)
                    return false;
                // Hardware vertex processing is chosen only when the caps report hardware
                // transform and lighting; otherwise software is used.
                var vertexProcessing = (caps.DevCaps & Direct3D9.D3DDEVCAPS_HWTRANSFORMANDLIGHT) != 0
                    ? Direct3D9.D3DCREATE_HARDWARE_VERTEXPROCESSING : Direct3D9.D3DCREATE_SOFTWARE_VERTEXPROCESSING;
                _window = Direct3D9.GetDesktopWindow();
                // The device's own back buffer is only 1×1 in the desktop's current format,
                // because frames go to the surfaces the VMR allocates rather than to this swap
                // chain.
                var parameters = new D3DPRESENT_PARAMETERS
                {
                    Windowed = 1,
                    SwapEffect = Direct3D9.D3DSWAPEFFECT_DISCARD,
                    BackBufferFormat = mode.Format,
                    BackBufferWidth = 1,
                    BackBufferHeight = 1,
                    hDeviceWindow = _window
                };
                // MULTITHREADED lets the device be used from more than one thread. FPU_PRESERVE
                // stops Direct3D from lowering floating-point precision for the rest of the
                // process.
                var hr = Direct3D9.CreateDeviceEx(_direct3D, _window,
                    vertexProcessing | Direct3D9.D3DCREATE_MULTITHREADED | Direct3D9.D3DCREATE_FPU_PRESERVE, ref parameters, out _device);
                if (hr < 0)
                {
                    Logger.Warn($"CreateDeviceEx 0x{hr:X8}");
                    return false;
                }
                return true;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // Only a missing library or entry point is caught; any other exception propagates
                // to the caller.
                Logger.Info("Direct3D 9 unavailable: " + e.Message);
                return false;
            }
        }

        public int InitializeDevice(IntPtr userId, ref VMR9AllocationInfo allocationInfo, ref int buffers)
        {
            lock (_lock)
            {
                // AdviseNotify must have run first, because the notify object does the allocating.
                if (_notify == null)
                    return E_FAIL;
                // Previous surfaces are released first, so a failed allocation leaves no surfaces
                // rather than stale ones.
                FreeSurfaces();
                var surfaces = new IntPtr[buffers];
                // The array is sized by the requested count, and the helper may change buffers
                // through its ref argument.
                var hr = _notify.AllocateSurfaceHelper(ref allocationInfo, ref buffers, surfaces);
                if (hr < 0)
                {
                    Logger.Warn($"AllocateSurfaceHelper 0x{hr:X8}");
                    return hr;
                }
                _surfaces = surfaces;
                return S_OK;
            }
        }

        public int TerminateDevice(IntPtr id)
        {
            lock (_lock)
                FreeSurfaces();
            return S_OK;
        }

        public int GetSurface(IntPtr userId, int surfaceIndex, int surfaceFlags, out IntPtr surface)
        {
            lock (_lock)
            {
                // An index out of range or an empty slot fails. For example, with three surfaces,
                // index 3 returns E_FAIL and a zero surface.
                if (surfaceIndex < 0 || surfaceIndex >= _surfaces.Length || _surfaces[surfaceIndex] == IntPtr.Zero)
                {
                    surface = IntPtr.Zero;
                    return E_FAIL;
                }
                surface = _surfaces[surfaceIndex];
                // The caller releases the surface it gets.
                Marshal.AddRef(surface);
                return S_OK;
            }
        }

        /// <summary>
        /// Keeps the VMR's notify and gives it this allocator's device.
        /// </summary>
        public int AdviseNotify(IVMRSurfaceAllocatorNotify9 notify)
        {
            lock (_lock)
            {
                _notify = notify;
                // The notify is kept even when there is no device, but the call then fails. The
                // monitor given is the one holding the desktop window, or else the primary
                // monitor.
                return _device == IntPtr.Zero ? E_FAIL
                    : notify.SetD3DDevice(_device, Direct3D9.MonitorFromWindow(_window, MONITOR_DEFAULTTOPRIMARY));
            }
        }

        public int StartPresenting(IntPtr userId) => _device == IntPtr.Zero ? E_FAIL : S_OK;

        public int StopPresenting(IntPtr userId) => S_OK;

        public int PresentImage(IntPtr userId, ref VMR9PresentationInfo presentationInfo)
        {
            // A changed surface is announced before its frame, so listeners switch to the new back
            // buffer before marking the frame.
            if (presentationInfo.lpSurf != _presentedSurface)
            {
                _presentedSurface = presentationInfo.lpSurf;
                NewAllocatorSurface?.Invoke(this, _presentedSurface);
            }
            NewAllocatorFrame?.Invoke(this, EventArgs.Empty);
            return S_OK;
        }

        private void FreeSurfaces()
        {
            foreach (var surface in _surfaces)
                if (surface != IntPtr.Zero)
                    Marshal.Release(surface);
            _surfaces = new IntPtr[0];
            _presentedSurface = IntPtr.Zero;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Surfaces are released before the device and the Direct3D object that created
                // them. The pointers are zeroed, so a second Dispose releases nothing.
                FreeSurfaces();
                _notify = null;
                if (_device != IntPtr.Zero)
                    Marshal.Release(_device);
                _device = IntPtr.Zero;
                if (_direct3D != IntPtr.Zero)
                    Marshal.Release(_direct3D);
                _direct3D = IntPtr.Zero;
            }
        }
    }
}
