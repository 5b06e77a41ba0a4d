/*
 * Reads gaze data from an EyeGaze Edge tracker through the lctigaze native library. The
 * constructor allocates three unmanaged structures that last as long as the object and are freed
 * in Dispose, and every native call receives the control structure pointer. Initialize runs under
 * a lock, brings the tracker up and caches device information; DeviceStatus, Information and
 * Connect all go through it. Connect then starts a background thread that polls EgGetData and
 * raises GazePoint with filtered or NaN coordinates until an error code or disposal ends the loop.
 * Native error reports arrive through a registered callback and are forwarded as GazeError.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace DalraNo.GazeInput.EyeGazeInc
{
    public class EyeGazeEdge : IGazeDevice
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The native library writes into the control and config buffers, so the managed copies are
        /// read again with PtrToStructure after each call.
        /// </summary>
        private readonly IntPtr pStEgControl;
        private readonly IntPtr pStEgConfig;
        private readonly IntPtr pStEgError;
        /// <summary>
        /// Background reader started by Connect; Dispose waits for it before freeing the buffers it
        /// reads.
        /// </summary>
        private          Thread _readThread;
        /// <summary>
        /// Filled by a full Initialize pass. Later passes that find tracking already active leave
        /// it unchanged.
        /// </summary>
        private          string information;

        public event EventHandler<GazeEventArgs>   GazePoint;
        public event EventHandler<MessageEventArgs> GazeError;

        readonly GainFilter _filter = new GainFilter();
        /// <summary>
        /// Serializes Initialize so two callers do not run EgInit on the same control structure at
        /// once.
        /// </summary>
        readonly object _lockObject = new object();
        /// <summary>
        /// Kept in a field so the delegate is not collected while the native library holds it.
        /// </summary>
        readonly NativeMethods.ErrorCallbackDelegate _errorCallback;
        private bool _disposed = false;
        private DeviceStatus deviceStatus;
        private EyeDetectionStatus eyeDetectionStatus;

        public EyeGazeEdge()
        {
            // Buffer sizes come from the marshalled struct sizes, so the native side sees the same
            // layout as the managed declarations.
            pStEgControl = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.StEgControl>());
            pStEgError = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.StEgError>());
            pStEgConfig = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.StEgConfig>());
            // Only these four fields are set; StructureToPtr writes the remaining fields as zero
            // or null.
            NativeMethods.StEgControl StEgControl = new NativeMethods.StEgControl
                                                    {
                                                        bTrackingActive = 0,
                                                        iNDataSetsInRingBuffer = 50,
                                                        iScreenWidthPix = NativeMethods.GetSystemMetrics(NativeMethods.SystemMetric.SM_CXSCREEN),
                                                        iScreenHeightPix = NativeMethods.GetSystemMetrics(NativeMethods.SystemMetric.SM_CYSCREEN)
                                                    };
            Marshal.StructureToPtr(StEgControl, pStEgControl, false);
            // AllocHGlobal memory is not zeroed, so the error and config buffers are cleared
            // before first use.
            NativeMethods.RtlZeroMemory(pStEgError, (UIntPtr)Marshal.SizeOf<NativeMethods.StEgError>());
            NativeMethods.RtlZeroMemory(pStEgConfig, (UIntPtr)Marshal.SizeOf<NativeMethods.StEgConfig>());
            _errorCallback = ErrorCallback;
        }

        private bool Initialize()
        {
            // After Dispose the buffers are freed, so no native call may be made.
            if(_disposed) return false;

            // Debug builds check that the control structure marshals to the 68 bytes asserted
            // here.
            Debug.Assert(Marshal.SizeOf(typeof(NativeMethods.StEgControl)) == 68);
            lock(_lockObject)
            {
                try
                {
                    NativeMethods.StEgControl StEgControl = Marshal.PtrToStructure<NativeMethods.StEgControl>(pStEgControl);
                    // A tracker already marked active returns early, so repeated property reads do
                    // not run EgInit again.
                    if(StEgControl.bTrackingActive == 1)
                    {
                        DeviceStatus = DeviceStatus.Tracking;
                        return true;
                    }


                    NativeMethods.ReturnCode result = NativeMethods.EgInit(pStEgControl);
                    // ALREADY_INITIALIZED is accepted as success, so a tracker that is already
                    // initialized is reused.
                    if(result != NativeMethods.ReturnCode.EG_SUCCESS &&
                       result != NativeMethods.ReturnCode.EG_ERROR_EYEGAZE_ALREADY_INITIALIZED)
                    {
                        Logger.Debug($"EgInit {result}");
                        GazeError?.Invoke(this, new NotFoundEventArgs($"EyeGazeEdge.EgInit {result}"));
                        return false;
                    }

                    // Read again because EgInit writes into the control structure.
                    StEgControl = Marshal.PtrToStructure<NativeMethods.StEgControl>(pStEgControl);
                    bool registerResult = NativeMethods.bEgErrorRegisterCallback(pStEgError, _errorCallback);
                    if(!registerResult)
                    {
                        Logger.Debug("bEgErrorRegisterCallback failed");
                        GazeError?.Invoke(this, new NotFoundEventArgs("bEgErrorRegisterCallback failed"));
                        // Each failure after a successful EgInit calls EgExit before returning, so
                        // the tracker is not left initialized.
                        NativeMethods.EgExit(pStEgControl);
                        return false;
                    }


                    result = NativeMethods.EgGetConfig(pStEgControl, pStEgConfig, Marshal.SizeOf<NativeMethods.StEgConfig>());
                    if(result != NativeMethods.ReturnCode.EG_SUCCESS)
                    {
                        Logger.Debug($"EgGetConfig {result}");
                        GazeError?.Invoke(this, new NotFoundEventArgs($"EyeGazeEdge.EgGetConfig {result}"));
                        NativeMethods.EgExit(pStEgControl);
                        return false;
                    }

                    NativeMethods.StEgConfig StEgConfig = Marshal.PtrToStructure<NativeMethods.StEgConfig>(pStEgConfig);
                    // Cached for Information from the fixed-size strings of the config structure.
                    information = $"EyeGazeInc {StEgConfig.achCamera} {StEgConfig.achVersion} {StEgConfig.achSerialNumber}";

                    // Tracking is accepted only when iNVis is 1. bTrackingActive is set in the
                    // unmanaged copy so the next Initialize returns early.
                    if(StEgConfig.iNVis == 1)
                    {
                        StEgControl.bTrackingActive = 1;
                        Marshal.StructureToPtr(StEgControl, pStEgControl, false);
                        DeviceStatus = DeviceStatus.Tracking;
                        return true;
                    }


                    // Any other iNVis shuts the tracker down again, and the method returns false.
                    result = NativeMethods.EgExit(pStEgControl);
                    if(result != NativeMethods.ReturnCode.EG_SUCCESS) Logger.Warn($"EgExit {result}");
                }
                catch(DllNotFoundException)
                {
                    // A missing or unloadable native library lands in these handlers and is
                    // treated as not available instead of being thrown.
                    Logger.Trace("DllNotFoundException");
                }
                catch(TypeInitializationException)
                {
                    Logger.Trace("TypeInitializationException");
                }

                return false;
            }
        }

        private void ReadEyeGazeEdgeData()
        {
            // Loops until Dispose sets _disposed; Dispose then joins this thread.
            while(!_disposed)
            {
                int ReturnValue = NativeMethods.EgGetData(pStEgControl);

                // The raw int is compared because the error codes in ReturnCode start at 9101, and
                // any value above 9000 ends the thread. 9102 is EG_ERROR_TRACKING_TERMINATED and
                // sets DeviceNotConnected; other codes only log a warning.
                if(ReturnValue > 9000)
                {
                    if (ReturnValue == 9102)
                    {
                        DeviceStatus = DeviceStatus.DeviceNotConnected;
                        Logger.Info($"EgGetData {(NativeMethods.ReturnCode)ReturnValue}");
                    }
                    else
                    {
                        Logger.Warn($"EgGetData {(NativeMethods.ReturnCode)ReturnValue}");
                    }
                    return;
                }

                // The control structure holds a pointer to the current data record, so it is read
                // first and the pointer is then followed.
                NativeMethods.StEgControl StEgControl = Marshal.PtrToStructure<NativeMethods.StEgControl>(pStEgControl);
                NativeMethods.StEgData StEgData = Marshal.PtrToStructure<NativeMethods.StEgData>(StEgControl.pstEgData);
                // This code maps any found gaze vector to TwoEyes.
                if(StEgData.bGazeVectorFound == 1)
                {
                    EyeDetectionStatus = EyeDetectionStatus.TwoEyes;
                    // Timestamps come from Constants.CurrentTimeStamp at read time, not from the
                    // time fields of the data record.
                    GazeEventArgs gazeEvent = _filter.Update(new GazeEventArgs(StEgData.iIGaze,
                                                                               StEgData.iJGaze,
                                                                               Constants.CurrentTimeStamp(),
                                                                               false,
                                                                               eyeDetectionStatus));
                    GazePoint?.Invoke(this, gazeEvent);
                }
                else
                {
                    EyeDetectionStatus = EyeDetectionStatus.NoEyes;
                    // Lost gaze is emitted as NaN coordinates without passing through the filter.
                    GazePoint?.Invoke(this, new GazeEventArgs(double.NaN,
                                                              double.NaN,
                                                              Constants.CurrentTimeStamp(),
                                                              false,
                                                              eyeDetectionStatus));
                }
            }
        }

        public DeviceStatus DeviceStatus
        {
            get
            {
                // Initialize sets Tracking on success, so this getter only needs to lower the
                // status.
                if(!Initialize())
                {
                    DeviceStatus = DeviceStatus.NotAvailable;
                }
                else
                {
                    // The config is fetched again on each read, to catch a tracker whose iNVis is
                    // no longer 1.
                    NativeMethods.ReturnCode result = NativeMethods.EgGetConfig(pStEgControl, pStEgConfig, Marshal.SizeOf<NativeMethods.StEgConfig>());
                    if(result != NativeMethods.ReturnCode.EG_SUCCESS)
                    {
                        Logger.Debug($"EgGetConfig {result}");
                        GazeError?.Invoke(this, new NotFoundEventArgs($"EyeGazeEdge.EgGetConfig {result}"));
                    }

                    NativeMethods.StEgConfig StEgConfig = Marshal.PtrToStructure<NativeMethods.StEgConfig>(pStEgConfig);
                    // Writes the field directly and skips the setter's debug log.
                    if(StEgConfig.iNVis != 1) deviceStatus = DeviceStatus.NotAvailable;
                }

                return deviceStatus;
            }
            private set
            {
                if(deviceStatus != value) Logger.Debug($"DeviceStatus {value}");
                deviceStatus = value;
            }
        }

        public EyeDetectionStatus EyeDetectionStatus
        {
            get { return eyeDetectionStatus; }
            private set
            {
                if(eyeDetectionStatus != value) Logger.Trace($"EyeDetectionStatus {value}");
                eyeDetectionStatus = value;
            }
        }

        public string Information { get
        {
            // May initialize the tracker as a side effect; returns null while the tracker is
            // unavailable.
            if(!Initialize())
            {
                return null;
            }
            else             {
                return information;
            }
        }}

        /// <summary>
        /// The native library calls this with a pointer to its error structure; it logs the program
        /// and message text, raises GazeError and returns true.
        /// </summary>
        private bool ErrorCallback(IntPtr pstEgError)
        {
            NativeMethods.StEgError StEgError = Marshal.PtrToStructure<NativeMethods.StEgError>(pstEgError);
            string text = $"{StEgError.achProgram} {StEgError.achMessage}";
            Logger.Warn(text);
            GazeError?.Invoke(this, new MessageEventArgs(text));
            return true;
        }

        public Task<bool> Calibrate(System.Windows.Window parentWindow)
        {
            // Calibration is not offered by this class, so callers get NotSupportedException.
            throw new NotSupportedException();
        }

        public bool Connect()
        {
            if(!Initialize())
            {
                GazeError?.Invoke(this, new NotFoundEventArgs());
                return false;
            }

            // Starts a reader only when none is running, so repeated Connect calls do not create
            // duplicate readers. IsBackground keeps the thread from holding the process open.
            if(_readThread?.IsAlive != true)
            {
                _readThread = new Thread(ReadEyeGazeEdgeData)
                              {
                                  IsBackground = true,
                                  Name = "EyeGazeEdgeReader"
                              };
                _readThread.Start();
            }

            return true;
        }

        public void Dispose()
        {
            // A second Dispose must not free the buffers again.
            if(_disposed) return;
            _disposed = true;
            EyeDetectionStatus = EyeDetectionStatus.NoEyes;
            DeviceStatus = DeviceStatus.NotAvailable;

            // _disposed ends the reader loop and Join waits for it. EgExit and FreeHGlobal run
            // only after that, so the thread never reads freed memory.
            if(_readThread?.IsAlive ?? false)
            {
                _readThread.Join();
                _readThread = null;
            }

            try
            {
                // EgExit can throw the same loading exceptions as Initialize when the native
                // library could not be loaded.
                var result = NativeMethods.EgExit(pStEgControl);
                if(result != NativeMethods.ReturnCode.EG_SUCCESS) Logger.Warn($"EgExit {result}");
            }
            catch(DllNotFoundException)
            {
                Logger.Trace("DllNotFoundException");
            }
            catch(TypeInitializationException)
            {
                Logger.Trace("TypeInitializationException");
            }

            // The buffers are freed last, once the reader has stopped and EgExit has run.
            Marshal.FreeHGlobal(pStEgControl);
            Marshal.FreeHGlobal(pStEgConfig);
            Marshal.FreeHGlobal(pStEgError);
        }
    }
}
#region NativeMethods

namespace DalraNo.GazeInput.EyeGazeInc
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// P/Invoke declarations and structures for the EyeGaze native libraries and two Win32
    /// functions.
    /// </summary>
    internal static class NativeMethods
    {
        internal enum SystemMetric
        {
            /// <summary>
            /// The implicit values 0 and 1 are the Win32 indices for primary screen width and
            /// height.
            /// </summary>
            SM_CXSCREEN, SM_CYSCREEN
        }
        /// <summary>
        /// Return codes of the EyeGaze library
        /// </summary>
        internal enum ReturnCode
        {
            EG_SUCCESS,
            /// <summary>
            /// Later members count up from here: TRACKING_TERMINATED is 9102, up to
            /// TRACKING_RESTORED at 9107.
            /// </summary>
            EG_ERROR_EYEGAZE_ALREADY_INITIALIZED = 9101,
            EG_ERROR_TRACKING_TERMINATED,
            EG_ERROR_MEMORY_ALLOC_FAILED,
            EG_ERROR_LCT_COMM_OPEN_FAILED,
            EG_ERROR_INITIALIZING_TIMER,
            EG_ERROR_LCT_COMM_TYPE_INVALID,
            EG_ERROR_TRACKING_RESTORED
        }

        /// <summary>
        /// Fields are marshalled in declaration order and must match the native structure;
        /// reordering or resizing them changes what every native call reads and writes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct StEgControl
        {
            // parameters:
            internal IntPtr pstEgData;
            /// <summary>
            /// Set to 50 by the constructor before EgInit.
            /// </summary>
            internal int iNDataSetsInRingBuffer;
            /// <summary>
            /// Set to 1 by Initialize once iNVis is 1, and checked there to skip initializing
            /// again.
            /// </summary>
            internal int bTrackingActive;
            internal int iScreenWidthPix;
            internal int iScreenHeightPix;
            internal int bEgCameraDisplayActive;
            internal int iEyeImagesScreenPos;
            internal int iCommType;
            internal IntPtr pszCommName;
            internal int iVisionSelect;

            // statistics:
            internal int iNPointsAvailable;
            internal int iNBufferOverflow;
            internal int iSamplePerSec;

            // calibration factors:
            internal float fHorzPixPerMm;
            internal float fVertPixPerMm;
            internal IntPtr pvEgVideoBufferAddress;

            // Windows Only
            internal IntPtr hEyegaze;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct StEgError
        {
            /// <summary>
            /// Inline fixed-length Unicode strings of the given character counts.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            internal string achDate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            internal string achTime;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            internal string achProgram;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            internal string achMessage;
            internal int iErrorID;
        }

        /// <summary>
        /// Cdecl, matching the calling convention declared on the native imports.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool ErrorCallbackDelegate(IntPtr pstEgError);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct StEgConfig
        {
            /// <summary>
            /// Compared with 1 to decide whether tracking is available.
            /// </summary>
            internal int iNVis;
            internal int iEyefollowerType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            internal string achCamera;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            internal string achSerialNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            internal string achVersion;
        }

        /// <summary>
        /// This struct has no StructLayout attribute, but C# structs default to sequential layout,
        /// so its fields map in order onto the record that pstEgData points to.
        /// </summary>
        internal struct StEgData
        {
            internal int bGazeVectorFound;
            /// <summary>
            /// Passed as the X and Y of GazeEventArgs.
            /// </summary>
            internal int iIGaze;
            internal int iJGaze;
            internal float fPupilRadiusMm;
            internal float fXEyeballOffsetMm;
            internal float fYEyeballOffsetMm;
            internal float fFocusRangeImageTime;
            internal float fFocusRangeOffsetMm;
            internal float fLensExtOffsetMm;
            internal uint ulCameraFieldCount;
            internal double dGazeTimeSec;
            internal double dAppMarkTimeSec;
            internal int iAppMarkCount;
            internal double dReportTimeSec;

        }

        #region API DLL functions
        /// <summary>
        /// Used to clear freshly allocated buffers.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern void RtlZeroMemory(IntPtr dst, UIntPtr length);

        [DllImport("user32.dll")]
        internal static extern int GetSystemMetrics(SystemMetric smIndex);


        [DllImport("lctigaze.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode EgInit(IntPtr pstEgControl);

        [DllImport("lctigaze.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static void EgCalibrate2(IntPtr pstEgControl, int iCalAppType);

        /// <summary>
        /// Returns a plain int, so the reader compares it with error thresholds directly.
        /// </summary>
        [DllImport("lctigaze.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int EgGetData(IntPtr pstEgControl);

        /// <summary>
        /// Shuts down the eye tracker when tracking is no longer needed. It may be restarted again with another EgInit call.
        /// </summary>
        [DllImport("lctigaze.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode EgExit(IntPtr pstEgControl);

        /// <summary>
        /// Receives the size of the managed config layout with the buffer pointer.
        /// </summary>
        [DllImport("lctigaze.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode EgGetConfig(IntPtr pstEgControl, IntPtr pstEgConfig, int iEgConfigStructSize);

        /// <summary>
        /// Registers a callback function for handling tracking and communication errors.
        /// </summary>
        /// <returns>true on success, false on failure</returns>
        [DllImport("lctutil.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool bEgErrorRegisterCallback(
            IntPtr pstEgError,
            [MarshalAs(UnmanagedType.FunctionPtr)] ErrorCallbackDelegate errorCallback);

        #endregion
    }
}
#endregion
