/*
 * Drives an Alea eye tracker through the EtApi client. A lazy Initialize opens the API on first
 * use, and Information, DeviceStatus, Connect and GlassesMode all call it. Connect registers two
 * native callbacks and starts streaming. Eye-status callbacks update EyeDetectionStatus, and
 * raw-data callbacks read it to decide whether to emit a filtered gaze point or a NaN point.
 * Calibrate returns its result through a TaskCompletionSource that a third callback completes.
 * Every API return code goes through CheckResult, which logs it and raises GazeError for most
 * failures, and after Dispose Initialize refuses to reopen.
 */
using System;
using System.Threading.Tasks;
using Alea.Api;
using System.Runtime.InteropServices;
using System.Windows;

namespace DalraNo.GazeInput.Alea
{
    public class Alea : IGazeDevice
    {
        const string ALEA_DEVELOPER_KEY = "YOUR-ALEA-DEVELOPER-KEY";

        private enum NXT_Parameter_Id {
            Glasses = 6,
            Sunlight = 7,
            Status = 8,
        };

        /// <summary>
        /// On and off are cast to double because the parameter calls take and return doubles, so
        /// the getter compares the read value with 1.0.
        /// </summary>
        private enum NXT_Parameter_Value {
            Off = 0,
            On = 1,
        };

        private enum NXT_Parameter_Status_Value {
            Smiley = 0,
            Full = 1,
            Zoomed = 2,
        };

        private EtApi _api;
        /// <summary>
        /// These delegates are held in fields so they stay reachable while native code holds the
        /// function pointers made from them.
        /// </summary>
        private readonly RawDataDelegate _rawDataReceived;
        private readonly EyeStatusDelegate _eyeStatusReceived;
        private CalibrationDoneDelegate _calibrationDoneDelegate;
        private TaskCompletionSource<bool> _calibrationTaskCompletionSource;
        /// <summary>
        /// Starts at NoEyes, the enum default, so raw data that arrives before the first eye-status
        /// callback is reported as NaN.
        /// </summary>
        private EyeDetectionStatus eyeDetectionStatus;
        private DeviceStatus deviceStatus;
        public event EventHandler<GazeEventArgs>    GazePoint;
        public event EventHandler<MessageEventArgs> GazeError;
        private bool _disposed = false;

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Smooths gaze points only while eyes are detected; NaN points are not passed through it.
        /// </summary>
        readonly GainFilter _filter = new GainFilter();

        public Alea()
        {
            _rawDataReceived += RawDataReceived;
            _eyeStatusReceived += EyeDataReceived;
        }

        public string Information
        {
            get
            {
                // Reading Information may open the API connection as a side effect.
                if (!Initialize())
                {
                    return null;
                }

                if (!CheckResult(_api.Version(out var version_feature, out var version_patch, out var version_step, out var version_build)))
                {
                    return null;
                }

                return $"Alea {version_build} {version_feature}.{version_patch}.{version_step}";
            }
        }

        public EyeDetectionStatus EyeDetectionStatus
        {
            get { return eyeDetectionStatus; }
            private set
            {
                if (eyeDetectionStatus != value) Logger.Trace($"EyeDetectionStatus {value}");
                eyeDetectionStatus = value;
            }
        }

        public DeviceStatus DeviceStatus
        {
            // Reading this calls Initialize, so it can open the connection and sets the status to
            // Tracking or NotAvailable before returning.
            get { Initialize(); return deviceStatus; }
            private set
            {
                if (deviceStatus != value) Logger.Debug($"DeviceStatus {value}");
                deviceStatus = value;
            }
        }

        public bool Connect()
        {
            Logger.Trace("Connect");
            if (!Initialize())
            {
                return false;
            }

            // Both callbacks are registered before DataStreaming(1) turns the stream on. A failure
            // at any step raises StartFailedEventArgs naming that step and stops.
            if (!CheckResult(_api.SetRawDataCB((int)Marshal.GetFunctionPointerForDelegate(_rawDataReceived), IntPtr.Zero)))
            {
                GazeError?.Invoke(this, new StartFailedEventArgs("SetRawDataCB"));
                return false;
            }


            if (!CheckResult(_api.SetEyeStatusCB((int)Marshal.GetFunctionPointerForDelegate(_eyeStatusReceived), IntPtr.Zero)))
            {
                GazeError?.Invoke(this, new StartFailedEventArgs("SetEyeStatusCB"));
                return false;
            }

            if (!CheckResult(_api.DataStreaming(1)))
            {
                GazeError?.Invoke(this, new StartFailedEventArgs("DataStreaming"));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only for ApiError.None. NoServer and any code whose name starts with
        /// "IPAddress" are only traced, with no GazeError. Other codes are logged as warnings and
        /// raised as GazeError.
        /// </summary>
        private bool CheckResult(ApiError result)
        {
            if (result == ApiError.NoServer)
            {
                Logger.Trace(result.ToString());
                return false;
            }

            if (result != ApiError.None)
            {
                var message = result.ToString();
                if (message.StartsWith("IPAddress"))
                {
                    Logger.Trace("Alea: " + message);
                }
                else
                {
                    Logger.Warn(message);
                    GazeError?.Invoke(this, new MessageEventArgs($"Alea: {result}"));
                }
                return false;
            }

            return true;
        }

        private bool Initialize()
        {
            // After Dispose this returns false, so no member can reopen the API.
            if(_disposed) return false;
            if (_api == null)
            {
                _api = new EtApi();
            }

            // If IsOpen itself fails, the caller gets both the CheckResult error and a StartFailed
            // event.
            if (!CheckResult(_api.IsOpen(out var isOpen)))
            {
                GazeError?.Invoke(this, new StartFailedEventArgs("IsOpen failed"));
                DeviceStatus = DeviceStatus.NotAvailable;
                return false;
            }

            if (!isOpen)
            {
                // Opens only when the API is not already open, so repeated calls reuse one
                // session.
                if (!CheckResult(_api.Open(ALEA_DEVELOPER_KEY, "127.0.0.1", 27412, "127.0.0.1", 27413)))
                {
                    DeviceStatus = DeviceStatus.NotAvailable;
                    return false;
                }
            }

            // A failure here is reported by CheckResult but does not stop initialization.
            CheckResult(_api.HideStatusWindow());
            DeviceStatus = DeviceStatus.Tracking;
            return true;

        }

        private void RawDataReceived(ref RawData data, IntPtr userdata)
        {
            // Example: after an eye-status callback with both eyes at -1 the status is NoEyes, and
            // the next sample is emitted with NaN X and Y but with the device timestamp.
            if(EyeDetectionStatus != EyeDetectionStatus.NoEyes)
            {
                GazeEventArgs gazeEvent = _filter.Update(new GazeEventArgs(data.intelliGazeX,
                                                                           data.intelliGazeY,
                                                                           data.timeStamp,
                                                                           false,
                                                                           eyeDetectionStatus));
                GazePoint?.Invoke(this, gazeEvent);
            }
            else
            {
                GazePoint?.Invoke(this, new GazeEventArgs(double.NaN,
                                                          double.NaN,
                                                          data.timeStamp,
                                                          false,
                                                          eyeDetectionStatus));
            }
        }

        private void EyeDataReceived(ref EyeStatus eyeStatus, IntPtr userdata)
        {
            // An X of -1 marks an eye as not found. Left 320 and right -1 gives OneEye, and both
            // at -1 gives NoEyes.
            if (eyeStatus.leftEyeX != -1 && eyeStatus.rightEyeX != -1)
            {
                EyeDetectionStatus = EyeDetectionStatus.TwoEyes;
            }
            else if (eyeStatus.leftEyeX != -1 && eyeStatus.rightEyeX == -1)
            {
                EyeDetectionStatus = EyeDetectionStatus.OneEye;
            }
            else if (eyeStatus.leftEyeX == -1 && eyeStatus.rightEyeX != -1)
            {
                EyeDetectionStatus = EyeDetectionStatus.OneEye;
            }
            else
                EyeDetectionStatus = EyeDetectionStatus.NoEyes;
        }

        private void CalibrationDone(ref int data, bool improvementSuggestion, IntPtr userData)
        {
            // Completes the pending Calibrate task with whether saving the new calibration
            // succeeded.
            if(!CheckResult(_api.SaveCalibration("Foo")))
                _calibrationTaskCompletionSource.SetResult(false);
            else
                _calibrationTaskCompletionSource.SetResult(true);
        }

        public async Task<bool> Calibrate(System.Windows.Window parentWindow)
        {
            // Calibrate does not call Initialize, so it needs an earlier call to a member that
            // created the API.
            if (_api == null)
                return false;

            // A fresh source is made for each call; the awaited task completes from
            // CalibrationDone or from a failure below.
            _calibrationTaskCompletionSource = new TaskCompletionSource<bool>();

            if (!CheckResult(_api.PerformCalibration(9, PointLocationEnum.ET_LOCATION_FULLSCREEN, false, false, true,
                EyeTypeEnum.ET_EYE_BOTH, true, true, true, 0, 255, "what")))
            {
                _calibrationTaskCompletionSource.SetResult(false);
                return await _calibrationTaskCompletionSource.Task;
            }

            // Stored in a field so the delegate outlives the native registration.
            _calibrationDoneDelegate = CalibrationDone;
            if (!CheckResult(_api.SetCalibrationDoneCB((int)Marshal.GetFunctionPointerForDelegate(_calibrationDoneDelegate), IntPtr.Zero)))
            {
                _calibrationTaskCompletionSource.SetResult(false);
            }

            return await _calibrationTaskCompletionSource.Task;
        }

        public bool GlassesMode
        {
            get
            {
                if (!Initialize())
                {
                    return false;
                }

                if (!CheckResult(_api.GetGeneralParameter2((int)NXT_Parameter_Id.Glasses, out var value)))
                {
                    Logger.Warn("Alea.GetGeneralParameter2 failed");
                    return false;
                }
                // Only the Glasses parameter is read; the Sunlight setting does not affect this
                // value.
                return value == (double)NXT_Parameter_Value.On;
            }
            set
            {
                if (!Initialize())
                {
                    return;
                }

                // The two modes exclude each other: turning glasses on turns sunlight off, and the
                // reverse. CheckResult logs the results, but they are not returned.
                if (value)
                {
                    CheckResult(_api.SetGeneralParameter((int)NXT_Parameter_Id.Glasses, (double)NXT_Parameter_Value.On));
                    CheckResult(_api.SetGeneralParameter((int)NXT_Parameter_Id.Sunlight, (double)NXT_Parameter_Value.Off));
                }
                else
                {
                    CheckResult(_api.SetGeneralParameter((int)NXT_Parameter_Id.Glasses, (double)NXT_Parameter_Value.Off));
                    CheckResult(_api.SetGeneralParameter((int)NXT_Parameter_Id.Sunlight, (double)NXT_Parameter_Value.On));
                }
            }
        }

        public void Dispose()
        {
            // Set first, so any Initialize call during or after disposal returns false.
            _disposed = true;
            EyeDetectionStatus = EyeDetectionStatus.NoEyes;
            DeviceStatus       = DeviceStatus.NotAvailable;
            // The null-conditional Close lets Dispose run again without failing.
            _api?.Close();
            _api = null;
        }

    }
}
