/*
 * Wraps one DirectShow video capture device. It builds a filter graph that sends the device's
 * preview stream to a VMR9 renderer in renderless mode, whose custom allocator forwards new
 * surfaces and frames to a D3DRenderer. Play builds the graph through Open on first use, then runs
 * it and retries on ERROR_NO_SYSTEM_RESOURCE. Stop stops the graph with a five-second timeout.
 * Close stops the graph and then releases the graph and the allocator, so the next Play builds a
 * fresh graph. _mediaControl is assigned only when Open succeeds, and Play, Stop and Close all use
 * it as the opened flag.
 */
using DirectShowLib;
using NLog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalraNo.Camera
{
    internal class DirectShowCamera
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// PlayAttempt counts both S_OK and S_FALSE from Run as success. Stop handles only S_OK as
        /// an immediate stop; S_FALSE is not negative, so DsError.ThrowExceptionForHR does not
        /// throw for it, and Stop falls through to the state-polling loop.
        /// </summary>
        private static readonly int S_OK = 0; // From winerror.h
        private static readonly int S_FALSE = 1; // From winerror.h

        private const int ERROR_NO_SYSTEM_RESOURCE = -2147023446;  // From winerror.h
        private const int ERROR_GEN_FAILURE = -2147024865; // From winerror.h

        /// <summary>
        /// Passed as the user ID to AdviseSurfaceAllocator for every graph this instance builds; it
        /// is never changed.
        /// </summary>
        private readonly IntPtr m_userId = new IntPtr(unchecked((int)0xDEADBEEF));

        private readonly DsDevice _cameraDevice;
        private readonly D3DRenderer _d3dRenderer;

        /// <summary>
        /// DirectShow reference time counts in 100 ns units, so a format's frame rate is this value
        /// divided by its AvgTimePerFrame.
        /// </summary>
        private const long DSHOW_ONE_SECOND_UNIT = 10000000; // One Second (1/1 sec)

        /// <summary>
        /// Created anew by each Open; a failed Open leaves it assigned, and Close releases it and
        /// sets it to null.
        /// </summary>
        private IGraphBuilder _filterGraph;
        /// <summary>
        /// The same graph cast to IMediaControl. It is set only as the last step of a successful
        /// Open, so a non-null value means the graph is fully built.
        /// </summary>
        private IMediaControl _mediaControl;

        private const int MaxPlayRetry = 3;
        private const int PlayRetryMillisecondsFactor = 500;
        /// <summary>
        /// Counts consecutive ERROR_NO_SYSTEM_RESOURCE results. It is an instance field, so the
        /// count carries across the recursive PlayAttempt calls of one Play; other failure codes
        /// and exceptions return without resetting it.
        /// </summary>
        private int playRetry;

        /// <summary>
        /// Holds the allocator of the current graph, so its event handlers can be detached and the
        /// allocator disposed when it is replaced or when the camera closes.
        /// </summary>
        private ICustomAllocator m_customAllocator;

        /// <summary>
        /// Width and height of the chosen capture format, with the two swapped when a rotate filter
        /// was added. It is 0 x 0 if the device reported no usable format.
        /// </summary>
        internal Size NativeSize { get; private set; }

        /// <summary>
        /// Only capture formats whose FourCC text matches one of these entries are collected, so
        /// every compressed format and every format with another code is ignored.
        /// </summary>
        readonly string[] UncompressedFourCC = new string[]
        {
            "YUY2",
            "UYVY"
        };

        /// <summary>
        /// Both arguments are required; a null value for either one throws at construction.
        /// </summary>
        internal DirectShowCamera(DsDevice device, D3DRenderer d3dRenderer)
        {
            _cameraDevice = device ?? throw new ArgumentException("device");
            _d3dRenderer = d3dRenderer ?? throw new ArgumentException("d3dRenderer");
        }

        internal string DeviceName { get { return _cameraDevice.Name; } }

        /// <summary>
        /// Runs the whole build on a thread-pool thread. The order matters: the format must be
        /// chosen before the rotate filter, camera-control settings and SetFormat are applied, and
        /// the renderer must exist before RenderStream connects the pins. Each failure returns
        /// false without setting _mediaControl.
        /// </summary>
        private async Task<bool> Open()
        {
            return await Task.Run(() =>
            {
                // A graph left by an Open that failed is released before the next one is made.
                if (_filterGraph != null) Marshal.ReleaseComObject(_filterGraph);
                _filterGraph = new FilterGraphNoThread() as IGraphBuilder;
                // capGraph only helps build the graph. It is released on every exit path, while
                // _filterGraph is kept for playback.
                var capGraph = new CaptureGraphBuilder2() as ICaptureGraphBuilder2;

                try
                {
                    DsError.ThrowExceptionForHR(capGraph.SetFiltergraph(_filterGraph));
                }
                catch (COMException e)
                {
                    Logger.Warn(e, "Open " + _cameraDevice.Name + " SetFiltergraph Exception: " + e.Message);
                    Marshal.ReleaseComObject(capGraph);
                    return false;
                }

                // Enumerates the devices again and matches them by DevicePath, so the filter comes
                // from the same physical device as _cameraDevice.
                var captureFilter = AddFilterByDevicePath(_filterGraph, FilterCategory.VideoInputDevice, _cameraDevice.DevicePath);
                if (captureFilter == null)
                {
                    Logger.Warn("Open " + _cameraDevice.Name + " AddFilterByDevicePath null");
                    Marshal.ReleaseComObject(capGraph);
                    return false;
                }

                // The boolean result is ignored. When the query fails or finds nothing,
                // captureFormats is empty, so every selection below is the default tuple with a
                // null codec and a 0 x 0 size.
                GetVideoCaptureParameters(capGraph, captureFilter, out List<(Size, string, int)> captureFormats);

                // Keeps only uncompressed formats at 10 fps or more. Each later OrderByDescending
                // re-sorts the whole sequence, so the last key wins and the earlier key only
                // breaks ties, because LINQ sorting is stable. "fastestWidest" and
                // "fastestNarrowest" end up ordered by frame rate first, with width deciding ties.
                // "widestFast" is ordered by width first, with frame rate deciding ties.
                var fastFormats = captureFormats.FindAll(c => c.Item3 >= 10);
                (Size, string, int) fastestWidest = fastFormats.OrderByDescending(c => c.Item1.Width).OrderByDescending(c => c.Item3).FirstOrDefault();
                (Size, string, int) fastestNarrowest = fastFormats.OrderBy(c => c.Item1.Width).OrderByDescending(c => c.Item3).FirstOrDefault();
                (Size, string, int) widestFast = fastFormats.OrderByDescending(c => c.Item3).OrderByDescending(c => c.Item1.Width).FirstOrDefault();
                (Size, string, int) chosen = captureFormats.FindAll(c => c.Item2 != null).OrderByDescending(c => c.Item3).OrderByDescending(c => c.Item1.Width).FirstOrDefault();

                // Example: with 640x480@30, 1280x720@30 and 1920x1080@10, fastestWidest is
                // 1280x720@30, fastestNarrowest is 640x480@30 and widestFast is 1920x1080@10. More
                // than four cores picks 1280x720; otherwise 640x480 is picked. All three come from
                // fastFormats, so if no format reaches 10 fps none of them has a codec, and chosen
                // keeps the widest format among all of them.
                if (Environment.ProcessorCount > 4)
                {
                    if (fastestWidest.Item2 != null) { chosen = fastestWidest; }
                    else if (widestFast.Item2 != null) { chosen = widestFast; }
                    else if (fastestNarrowest.Item2 != null) { chosen = fastestNarrowest; }
                }
                else
                {
                    if (fastestNarrowest.Item2 != null) { chosen = fastestNarrowest; }
                    else if (widestFast.Item2 != null) { chosen = widestFast; }
                    else if (fastestWidest.Item2 != null) { chosen = fastestWidest; }
                }

                // Set before the rotation check so that an unrotated camera reports the format
                // size as it stands.
                NativeSize = chosen.Item1;

                // On rotated cameras, NativeSize is width : height inverted
                if (chosen.Item1.Height > chosen.Item1.Width)
                {
                    IBaseFilter rotatingFilter = null;

                    try
                    {
                        // If the rotate filter cannot be created, the exception is only logged, no
                        // filter is added and NativeSize keeps the unswapped size.
                        rotatingFilter = new RotateFilter() as IBaseFilter;
                    }
                    catch (COMException e)
                    {
                        Logger.Info("Camera Rotation failed: " + e.Message);
                    }

                    if (rotatingFilter != null)
                    {
                        // The name and the value are passed as ANSI strings in unmanaged memory
                        // and freed right after SetParameter returns.
                        IntPtr rotationMode = Marshal.StringToHGlobalAnsi("rotationmode"), rotationValue = Marshal.StringToHGlobalAnsi("1");
                        ((ISettingsInterface)rotatingFilter).SetParameter(rotationMode, rotationValue);
                        Marshal.FreeHGlobal(rotationMode);
                        Marshal.FreeHGlobal(rotationValue);
                        _filterGraph.AddFilter(rotatingFilter, "Rotate Filter");
                        // Only after the filter has been added does NativeSize become landscape,
                        // for example 720x1280 becomes 1280x720.
                        NativeSize = new Size(chosen.Item1.Height, chosen.Item1.Width);
                    }
                }

                // Camera control is optional. Without IAMCameraControl, pan and focus are left as
                // the device has them.
                if (captureFilter is IAMCameraControl cameraControl)
                {
                    // A failed GetRange means "pan not supported"; a range may start at 0.
                    if (cameraControl.GetRange(CameraControlProperty.Pan, out int panMinimum, out int panMaximum, out int panSteppingDelta, out int panDefault, out CameraControlFlags panControlFlags) == S_OK)
                    {
                        Logger.Trace($"CameraControl.Pan GetRange {panMinimum} {panMaximum} {panSteppingDelta} {panDefault}");

                        // Pan is forced to 90 only for See3CAM_130 devices, and only when they
                        // report a pan range.
                        if (_cameraDevice.Name.Contains("See3CAM_130"))
                        {
                            int panSetting = 90;
                            Logger.Debug($"CameraControl.Pan Set for {_cameraDevice.Name} to {panSetting}");
                            cameraControl.Set(CameraControlProperty.Pan, panSetting, panControlFlags);
                        }
                    }
                    else
                    {
                        Logger.Trace("CameraControl.Pan not supported for " + _cameraDevice.Name);
                    }

                    // As with pan, a failed GetRange is read as "focus not supported".
                    if (cameraControl.GetRange(CameraControlProperty.Focus, out int focusMinimum, out int focusMaximum, out int focusSteppingDelta, out int focusDefault, out CameraControlFlags focusControlFlags) == S_OK)
                    {
                        Logger.Trace($"CameraControl.Focus GetRange {focusMinimum} {focusMaximum} {focusSteppingDelta} {focusDefault}");

                        if (_cameraDevice.Name.Contains("Back Camera"))
                        {
                            // Focus is set to the top of its reported range, and the flags are
                            // passed back as GetRange returned them.
                            cameraControl.Set(CameraControlProperty.Focus, focusMaximum, focusControlFlags);
                        }
                    }
                    else
                    {
                        Logger.Trace("CameraControl.Focus not supported for " + _cameraDevice.Name);
                    }
                }
                else
                {
                    Logger.Trace("No IAMCameraControl found for " + _cameraDevice.Name);
                }

                // Applies the chosen format to the capture pin before rendering. The result is
                // ignored: when no capability matches, for example the empty default tuple, no
                // format is set and the build continues.
                SetVideoCaptureParameters(capGraph, captureFilter, chosen);

                // The renderer must be in the graph before RenderStream, which connects the
                // preview output to it.
                var videoMixingRenderer9 = CreateVideoMixingRenderer9(_filterGraph);
                if (videoMixingRenderer9 == null)
                {
                    Logger.Warn("Open " + _cameraDevice.Name + " CreateVideoMixingRenderer9 null");
                    Marshal.ReleaseComObject(capGraph);
                    return false;
                }

                try
                {
                    // RenderStream connects the capture filter's preview pin to the renderer and
                    // may insert intermediate filters between them.
                    DsError.ThrowExceptionForHR(capGraph.RenderStream(PinCategory.Preview, MediaType.Video, captureFilter, null, videoMixingRenderer9));
                }
                catch (COMException e)
                {
                    Logger.Warn(e, "Open " + _cameraDevice.Name + " RenderStream Exception: " + e.Message);
                    Marshal.ReleaseComObject(capGraph);
                    return false;
                }

                Marshal.ReleaseComObject(capGraph);
                // The last step. _mediaControl becomes non-null only once every earlier step has
                // succeeded, so Play will call Open again after any failure.
                _mediaControl = _filterGraph as IMediaControl;

                return true;
            });
        }

        /// <summary>
        /// Makes one attempt to run the graph and retries itself on ERROR_NO_SYSTEM_RESOURCE. Every
        /// failure is reported as false rather than thrown.
        /// </summary>
        private async Task<bool> PlayAttempt()
        {
            try
            {
                // Requires a successful Open; Play makes sure of that before calling this method.
                int hr = _mediaControl.Run();

                if (hr == S_OK || hr == S_FALSE)
                {
                    Logger.Debug("Play " + _cameraDevice.Name + " successful");
                    playRetry = 0;
                    return true;
                }
                else if (hr == ERROR_NO_SYSTEM_RESOURCE)
                {
                    if (Cameras.SuppressNoSystemResource)
                    {
                        Logger.Debug("Play " + _cameraDevice.Name + " ERROR_NO_SYSTEM_RESOURCE");
                    }
                    else
                    {
                        Logger.Info("Play " + _cameraDevice.Name + " ERROR_NO_SYSTEM_RESOURCE");
                    }
                    
                    // Post-increment: the delay grows 500, 1000, 1500 ms across three retries
                    // before giving up. It is reset on giving up as on success, so a later Play
                    // call gets a full set of retries.
                    if (playRetry++ < MaxPlayRetry)
                    {
                        Thread.Sleep(PlayRetryMillisecondsFactor * playRetry);
                        // Thread.Sleep blocks the thread-pool thread Play started; it does not
                        // yield, and the retry is a recursive call.
                        return await PlayAttempt();
                    }

                    if (Cameras.SuppressNoSystemResource)
                    {
                        Logger.Debug("Play " + _cameraDevice.Name + " ERROR_NO_SYSTEM_RESOURCE, MaxPlayRetry reached");
                    }
                    else
                    {
                        Logger.Info("Play " + _cameraDevice.Name + " ERROR_NO_SYSTEM_RESOURCE, MaxPlayRetry reached");
                    }

                    playRetry = 0;
                    return false;
                }
                else if (hr == ERROR_GEN_FAILURE)
                {
                    // Run also returns false for this code, with no retry.
                    Logger.Info("Play " + _cameraDevice.Name + " ERROR_GEN_FAILURE (Device already in use?)");
                }
                else
                {
                    Logger.Warn($"Play {_cameraDevice.Name} IMediaControl.Run() unexpected HR: {hr}");
                }

                return false;
            }
            catch (Exception ex)
            {
                // Exceptions from Run, including COM exceptions, are logged and turned into false,
                // so callers only ever see a boolean.
                Logger.Warn(ex, "Play " + _cameraDevice.Name + " IMediaControl.Run() Exception: " + ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Opens the graph on first use or after a failed Open or a Close, then runs it on a
        /// thread-pool thread. False means either the build or the run failed.
        /// </summary>
        internal async Task<bool> Play()
        {
            if (_mediaControl == null)
            {
                if (!await Open())
                {
                    return false;
                }
            }

            return await Task.Run(() => PlayAttempt());
        }

        /// <summary>
        /// Returns a task that completes with true once the graph reports Stopped, with false when
        /// Stop fails, or is cancelled after five seconds. Close catches the cancellation that
        /// surfaces when the task is awaited.
        /// </summary>
        internal Task<bool> Stop()
        {
            Logger.Trace("Stop Enter");

            // tcs is not scoped to this method exit, so is not disposed before Return
#pragma warning disable CA2000 // Dispose objects before losing scope
            var tcs = new TaskCompletionSource<bool>();
#pragma warning restore CA2000
            // After 5000 ms the registered callback cancels tcs, which also ends the polling loop
            // below.
            var ct = new CancellationTokenSource(5000);
            ct.Token.Register(() =>
            {
                Logger.Debug("Stop Timeout " + _cameraDevice.Name);
                tcs?.TrySetCanceled();
            });

            // A graph that was never opened counts as already stopped.
            if (_mediaControl == null)
            {
                Logger.Debug("Stop " + _cameraDevice.Name + " Stopping when not yet opened");
                return Task.FromResult(true);
            }

            Task.Run(() =>
            {
                try
                {
                    int hr = _mediaControl.Stop();
                    // S_OK means the graph stopped at once, so the result is set without polling
                    // and the timer is disposed so the callback cannot fire.
                    if (hr == S_OK)
                    {
                        ct.Dispose();
                        tcs.SetResult(true);
                        Logger.Trace("Stop _mediaControl.Stop() S_OK");
                        return;
                    }
                    else
                    {
                        // Throws only for negative HRESULTs. Positive codes continue to the
                        // polling loop.
                        DsError.ThrowExceptionForHR(hr);
                    }
                }
                catch (COMException e)
                {
                    Logger.Warn(e, "Stop " + _cameraDevice.Name + " IMediaControl.Stop() Exception: " + e.Message);
                    ct.Dispose();
                    tcs.SetResult(false);
                    return;
                }
                catch (InvalidOperationException ioe)
                {
                    // Logged at debug level. tcs may already be cancelled by the timeout, so
                    // setting the result is guarded.
                    Logger.Debug(ioe, "Stop " + _cameraDevice.Name + " IMediaControl.Stop() IOE: " + ioe.Message);
                    ct.Dispose();
                    try
                    {
                        // occasionally TaskCompletionSource TransitionToFinal throws IOE!
                        tcs.SetResult(false);
                    }
                    catch (InvalidOperationException) { }
                    return;
                }

                Logger.Trace("Stop _mediaControl.GetState() Loop Start");
                _mediaControl.GetState(0, out FilterState state);
                // Busy-waits with a zero timeout until the graph reports Stopped or the
                // five-second timeout cancels tcs. Example: a graph still in transition at the
                // timeout gives a cancelled task.
                while (state != FilterState.Stopped && !tcs.Task.IsCanceled)
                {
                    _mediaControl.GetState(0, out state);
                }
                Logger.Trace("Stop _mediaControl.GetState() Loop Stopped");

                // The timeout may already have cancelled the task.
                tcs.TrySetResult(state == FilterState.Stopped);
            });

            Logger.Trace("Stop Return TCS Task");
            // The caller gets the task at once; the stop itself goes on in the background.
            return tcs?.Task;
        }

        /// <summary>
        /// Stops the graph and then releases it in the background. Returns true once the release
        /// has finished, so a Play call right after Close opens a new graph.
        /// </summary>
        internal async Task<bool> Close()
        {
            // Each step assumes the graph was fully opened, so an unopened camera returns true at
            // once and nothing is released.
            Logger.Trace("Close Enter " + DeviceName);

            if (_mediaControl == null)
            {
                Logger.Debug("Close " + _cameraDevice.Name + " Closing when not yet opened");
                return true;
            }

            try
            {
                // A timed-out Stop still goes on to the release, so Close never leaves a graph
                // behind because of a slow stop.
                _ = await Stop();
            }
            catch (TaskCanceledException)
            {
                Logger.Debug("Stop cancelled due to timeout");
            }

            // Releases the graph after Stop has finished or timed out. Both fields are set to null
            // so a later Play rebuilds through Open.
            await Task.Run(() =>
            {
                Logger.Trace("Close Releasing MediaControl for " + _cameraDevice.Name);
                if (_mediaControl != null)
                {
                    _ = Marshal.ReleaseComObject(_mediaControl);
                }
                _mediaControl = null;

                Logger.Trace("Close Releasing FilterGraph for " + _cameraDevice.Name);
                if (_filterGraph != null)
                {
                    _ = Marshal.ReleaseComObject(_filterGraph);
                }
                _filterGraph = null;

                Logger.Trace("Close FreeCustomAllocator for " + _cameraDevice.Name);
                // Detaches the renderer events and disposes the allocator of this graph.
                FreeCustomAllocator();

                Logger.Trace("Close All released for " + _cameraDevice.Name);
            });

            Logger.Trace("Close Exit " + DeviceName);
            return true;
        }

        /// <summary>
        /// Looks up the device by path among the current devices of the category and adds its
        /// filter to the graph. Returns null when the device is no longer present.
        /// </summary>
        protected IBaseFilter AddFilterByDevicePath(IGraphBuilder graphBuilder, Guid deviceCategory, string devicePath)
        {
            // The list is taken fresh on every call, so a device that is unplugged is simply not
            // found.
            DsDevice[] devices = DsDevice.GetDevicesOfCat(deviceCategory);

            DsDevice foundDevice = null;
            foreach (DsDevice device in devices)
            {
                if (device.DevicePath == devicePath)
                {
                    foundDevice = device;
                    break;
                }
            }

            // dispose objects we won't use
            foreach (DsDevice device in devices)
            {
                // Every device except the match is disposed. The match is kept because its moniker
                // is needed to add the filter.
                if (!ReferenceEquals(device, foundDevice))
                {
                    device.Dispose(); // dispose not using
                }
            }

            if (foundDevice != null)
            {
                return AddFilterByDevice(graphBuilder, foundDevice);
            }

            // didn't find it
            Logger.Warn("AddFilterByDevicePath " + _cameraDevice.Name + " Unable to find device path " + devicePath);
            return null;
        }

        /// <summary>
        /// Both arguments are required and null throws. Returns null when the graph lacks
        /// IFilterGraph2; on a COM failure the error is only logged.
        /// </summary>
        private IBaseFilter AddFilterByDevice(IGraphBuilder graphBuilder, DsDevice device)
        {
            if (graphBuilder == null)
            {
                throw new ArgumentNullException("graphBuilder");
            }
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            // Be sure that this graph builder also support the new way
            if (!(graphBuilder is IFilterGraph2 filterGraph2))
            {
                Logger.Warn("AddFilterByDevice " + device.Name + " Unable to cast IFilterGraph2");
                return null;
            }

            IBaseFilter retval = null;
            try
            {
                // Builds the source filter from the device moniker and adds it to the graph under
                // the device's name.
                DsError.ThrowExceptionForHR(filterGraph2.AddSourceFilterForMoniker(device.Mon, null, device.Name, out retval));
            }
            catch (COMException e)
            {
                Logger.Warn(e, "AddFilterByDevice " + device.Name + " AddSourceFilterForMoniker Exception: " + e.Message);
            }

            return retval;
        }

        /// <summary>
        /// Collects the distinct uncompressed capture formats of the capture pin as (size, FourCC,
        /// whole fps). Returns false when the pin lacks IAMStreamConfig, leaving the list empty but
        /// not null.
        /// </summary>
        private bool GetVideoCaptureParameters(ICaptureGraphBuilder2 capGraph, IBaseFilter captureFilter, out List<(Size, string, int)> captureFormats)
        {
            captureFormats = new List<(Size, string, int)>();

            object streamConfigCo;
            try
            {
                DsError.ThrowExceptionForHR(capGraph.FindInterface(PinCategory.Capture, MediaType.Video, captureFilter, typeof(IAMStreamConfig).GUID, out streamConfigCo));
            }
            catch (COMException e)
            {
                Logger.Warn(e, "GetVideoCaptureParameters " + _cameraDevice.Name + " FindInterface Exception: " + e.Message);
                return false;
            }

            var streamConfig = streamConfigCo as IAMStreamConfig;
            if (streamConfig == null)
            {
                Logger.Warn("GetVideoCaptureParameters " + _cameraDevice.Name + " Failed to cast IAMStreamConfig");
                return false;
            }

            // iSize is the size of one capability structure; the single buffer it sizes is reused
            // for every GetStreamCaps call and freed after the loop.
            streamConfig.GetNumberOfCapabilities(out int iCount, out int iSize);

            IntPtr pscc = Marshal.AllocCoTaskMem(iSize);

            for (int i = 0; i < iCount; i++)
            {
                streamConfig.GetStreamCaps(i, out AMMediaType cmt, pscc);
                // The format block is read as a VideoInfoHeader to get the bitmap size, the
                // compression code and the frame interval.
                var vscc = (VideoInfoHeader)Marshal.PtrToStructure(cmt.formatPtr, typeof(VideoInfoHeader));

                // Entries that carry no bitmap size or bit depth are skipped, though their media
                // type is still freed below.
                if (vscc.BmiHeader.Size != 0 && vscc.BmiHeader.BitCount != 0)
                {
                    // The four bytes of Compression, read as ASCII in machine byte order, give the
                    // FourCC text that is compared with UncompressedFourCC.
                    string codec = Encoding.ASCII.GetString(BitConverter.GetBytes(vscc.BmiHeader.Compression));

                    if (vscc.AvgTimePerFrame == 0)
                    {
                        // Some formats just don't return this value, so we pick something
                        vscc.AvgTimePerFrame = 100;
                    }

                    // Integer division truncates: 333333 gives 30, while 333667 (29.97 fps) gives
                    // 29. An interval replaced by 100 gives 100000, so such formats sort as the
                    // fastest.
                    int fps = (int)(DSHOW_ONE_SECOND_UNIT / vscc.AvgTimePerFrame);

                    Logger.Trace($"{_cameraDevice.Name} {codec} {fps} {vscc.BmiHeader.Width} {vscc.BmiHeader.Height}");

                    if (UncompressedFourCC.Contains(codec))
                    {
                        var size = new Size(vscc.BmiHeader.Width, vscc.BmiHeader.Height);

                        // Value-tuple equality drops capabilities that repeat the same size, codec
                        // and fps.
                        if (!captureFormats.Contains((size, codec, fps)))
                        {
                            captureFormats.Add((size, codec, fps));
                        }
                    }
                }

                DsUtils.FreeAMMediaType(cmt);
            }

            Marshal.FreeCoTaskMem(pscc);

            return true;
        }

        /// <summary>
        /// Walks the capabilities in the same way as GetVideoCaptureParameters, computing codec and
        /// fps identically so that the chosen tuple can match exactly, then applies the first match
        /// with SetFormat. Returns false when there is no match; a failed SetFormat is only logged
        /// and still returns true.
        /// </summary>
        private bool SetVideoCaptureParameters(ICaptureGraphBuilder2 capGraph, IBaseFilter captureFilter, (Size, string, int) settings)
        {
            object streamConfigCo;
            try
            {
                DsError.ThrowExceptionForHR(capGraph.FindInterface(PinCategory.Capture, MediaType.Video, captureFilter, typeof(IAMStreamConfig).GUID, out streamConfigCo));
            }
            catch (COMException e)
            {
                Logger.Warn(e, "SetVideoCaptureParameters " + _cameraDevice.Name + " FindInterface Exception: " + e.Message);
                return false;
            }

            if (!(streamConfigCo is IAMStreamConfig streamConfig))
            {
                Logger.Warn("SetVideoCaptureParameters " + _cameraDevice.Name + " Failed to cast IAMStreamConfig");
                return false;
            }

            var mediaType = IntPtr.Zero;
            AMMediaType cmt = null;

            try
            {
                streamConfig.GetNumberOfCapabilities(out int streamCount, out int iSize);

                mediaType = Marshal.AllocCoTaskMem(iSize);
                for (int i = 0; i < streamCount; i++)
                {
                    streamConfig.GetStreamCaps(i, out cmt, mediaType);
                    var vscc = (VideoInfoHeader)Marshal.PtrToStructure(cmt.formatPtr, typeof(VideoInfoHeader));

                    if (vscc.BmiHeader.Size != 0 && vscc.BmiHeader.BitCount != 0)
                    {
                        string codec = Encoding.ASCII.GetString(BitConverter.GetBytes(vscc.BmiHeader.Compression));

                        if (vscc.AvgTimePerFrame == 0)
                        {
                            // Some formats just don't return this value, so we pick something
                            vscc.AvgTimePerFrame = 100;
                        }

                        int fps = (int)(DSHOW_ONE_SECOND_UNIT / vscc.AvgTimePerFrame);

                        if ((settings.Item1.Width == vscc.BmiHeader.Width)
                            && (settings.Item1.Height == vscc.BmiHeader.Height)
                            && (settings.Item2 == codec)
                            && (settings.Item3 == fps))
                        {
                            Logger.Debug($"{DeviceName} Selecting {settings.Item1.Width} {settings.Item2} {settings.Item3}");
                            // Breaking here leaves cmt holding the matching media type, which
                            // SetFormat then uses.
                            break;
                        }
                    }

                    // Non-matching types are freed and cmt is cleared, so cmt is null after the
                    // loop exactly when nothing matched.
                    DsUtils.FreeAMMediaType(cmt);
                    cmt = null;
                }

                if (cmt == null)
                {
                    Logger.Debug("SetVideoCaptureParameters " + _cameraDevice.Name + " Failed to find matching media type");
                    return false;
                }

                try
                {
                    DsError.ThrowExceptionForHR(streamConfig.SetFormat(cmt));
                }
                catch (COMException e)
                {
                    Logger.Warn(e, "SetVideoCaptureParameters " + _cameraDevice.Name + " SetVideoCaptureParameters Exception: " + e.Message);
                }
            }
            finally
            {
                // Frees the matched type after SetFormat, and the shared capability buffer, on
                // every path out of the try block, including the early return.
                DsUtils.FreeAMMediaType(cmt);
                Marshal.FreeCoTaskMem(mediaType);
            }

            return true;
        }

        /// <summary>
        /// Builds a VMR9 renderer in renderless mode with one stream, connects it to a new
        /// Vmr9Allocator in both directions, registers the allocator and adds the renderer to the
        /// graph. Returns null at the first failing step.
        /// </summary>
        private IBaseFilter CreateVideoMixingRenderer9(IGraphBuilder graph)
        {
            IBaseFilter pVmr = new VideoMixingRenderer9() as IBaseFilter;

            if (!(pVmr is IVMRFilterConfig9 filterConfig))
            {
                Logger.Error("CreateVideoMixingRenderer9 " + _cameraDevice.Name + " IVMRFilterConfig9 null");
                return null;
            }

            try
            {
                DsError.ThrowExceptionForHR(filterConfig.SetNumberOfStreams(1));
            }
            catch (COMException e)
            {
                Logger.Error(e, $"CreateVideoMixingRenderer9 {_cameraDevice.Name} SetNumberOfStreams Exception: {e.ErrorCode} {e.Message}");
                return null;
            }

            try
            {
                // Renderless mode is set before the allocator is advised, because a custom surface
                // allocator is used only in that mode.
                DsError.ThrowExceptionForHR(filterConfig.SetRenderingMode(VMR9Mode.Renderless));
            }
            catch (COMException e)
            {
                Logger.Error(e, $"CreateVideoMixingRenderer9 {_cameraDevice.Name} SetRenderingMode Exception: {e.ErrorCode} {e.Message}");
                return null;
            }

            if (!(pVmr is IVMRSurfaceAllocatorNotify9 surfaceAllocatorNotify))
            {
                Logger.Info("CreateVideoMixingRenderer9 " + _cameraDevice.Name + " IVMRSurfaceAllocatorNotify9 null");
                return null;
            }

            Vmr9Allocator allocator = new Vmr9Allocator();
            if (!allocator.Initialize())
            {
                Logger.Info("CreateVideoMixingRenderer9 " + _cameraDevice.Name + " Vmr9Allocator.Initialize fail");
                return null;
            }

            try
            {
                // Advises in two directions: the renderer gets the allocator here, and the
                // allocator gets the renderer's notify interface next.
                DsError.ThrowExceptionForHR(surfaceAllocatorNotify.AdviseSurfaceAllocator(m_userId, allocator));
            }
            catch (COMException e)
            {
                Logger.Error(e, $"CreateVideoMixingRenderer9 {_cameraDevice.Name} AdviseSurfaceAllocator Exception: {e.ErrorCode} {e.Message}");
                return null;
            }

            try
            {
                DsError.ThrowExceptionForHR(allocator.AdviseNotify(surfaceAllocatorNotify));
            }
            catch (COMException e)
            {
                Logger.Error(e, $"CreateVideoMixingRenderer9 {_cameraDevice.Name} AdviseNotify Exception: {e.ErrorCode} {e.Message}");
                return null;
            }

            // Registered before AddFilter. If AddFilter then fails, the allocator stays registered
            // until the next registration or Close frees it.
            RegisterCustomAllocator(allocator);

            try
            {
                DsError.ThrowExceptionForHR(graph.AddFilter(pVmr, "VideoMixingRenderer9"));
            }
            catch (COMException e)
            {
                Logger.Error(e, $"CreateVideoMixingRenderer9 {_cameraDevice.Name} AddFilter vmr9 Exception: {e.ErrorCode} {e.Message}");
                return null;
            }

            return pVmr;
        }

        /// <summary>
        /// Hands each new surface pointer from the allocator to the renderer as its back buffer.
        /// </summary>
        private void NewAllocatorSurface(object sender, IntPtr pSurface)
        {
            _d3dRenderer.SetBackBuffer(pSurface);
        }

        /// <summary>
        /// Frees any previous allocator first, so at most one allocator at a time has its events
        /// wired to the renderer. A null allocator just clears the current one.
        /// </summary>
        protected void RegisterCustomAllocator(ICustomAllocator allocator)
        {
            FreeCustomAllocator();

            if (allocator == null) return;
            m_customAllocator = allocator;

            // New frames invalidate the renderer's video image; new surfaces go through
            // NewAllocatorSurface.
            m_customAllocator.NewAllocatorFrame += _d3dRenderer.InvalidateVideoImage;
            m_customAllocator.NewAllocatorSurface += NewAllocatorSurface;
        }

        /// <summary>
        /// Detaches the same delegates that RegisterCustomAllocator attached, then disposes the
        /// allocator and clears the field. Calling it again does nothing.
        /// </summary>
        protected void FreeCustomAllocator()
        {
            if (m_customAllocator == null) return;

            m_customAllocator.NewAllocatorFrame -= _d3dRenderer.InvalidateVideoImage;
            m_customAllocator.NewAllocatorSurface -= NewAllocatorSurface;
            m_customAllocator.Dispose();
            // The COM reference is released only when the allocator is a COM object; a managed
            // allocator is just disposed.
            if (Marshal.IsComObject(m_customAllocator))
            {
                _ = Marshal.ReleaseComObject(m_customAllocator);
            }
            m_customAllocator = null;
        }
    }
}
