/*
 * Adapts the native tracker to IGazeDevice. Initialize probes for the tracker once on a pool
 * thread, with a timeout. On success it loads the most recently dated stored calibration, or the
 * default one, and caches the success so later calls return at once. Connect requires that probe,
 * calls start(), maps the returned status onto DeviceStatus and GazeError, and registers the data
 * callback only when tracking started. OnData passes raw gaze through a GainFilter and raises
 * GazePoint. Calibrate awaits a TaskCompletionSource that the results callback completes. Dispose
 * sets a flag that makes every later Initialize return false.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using DalraNo.Integration;
using DalraNo.GazeInput.Irisbond.Enums;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

namespace DalraNo.GazeInput.Irisbond
{
    public class Hiru : IGazeDevice, IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Passed to TimeoutAfter, so a hanging trackerIsPresent() blocks a caller for at most
        /// about ten seconds.
        /// </summary>
        private const int TrackerDetectTimeoutMilliseconds = 10000;

        /// <summary>
        /// Both delegates are created once and held in readonly fields. The native library keeps
        /// pointers to them, and a field reference stops the garbage collector from freeing them
        /// while they are registered.
        /// </summary>
        private readonly HiruNativeMethods.DATA_CALLBACK onDataCallback;
        private readonly HiruNativeMethods.CALIBRATION_RESULTS_CALLBACK onCalibrationResultsCallback;
        /// <summary>
        /// Replaced on every Calibrate call. OnCalibrationResults completes whichever instance is
        /// current.
        /// </summary>
        private TaskCompletionSource<bool>  calibrationTaskCompletionSource;

        public event EventHandler<MessageEventArgs> GazeError;
        public event EventHandler<GazeEventArgs> GazePoint;
        public Hiru()
        {
            onDataCallback = new HiruNativeMethods.DATA_CALLBACK(OnData);
            onCalibrationResultsCallback = new HiruNativeMethods.CALIBRATION_RESULTS_CALLBACK(OnCalibrationResults);

            // Field initializers run before the constructor body, so _filter already exists here.
            // The saccade distance is doubled and the gain halved relative to GainFilter's own
            // defaults.
            _filter.SaccadeDistance *= 2;
            _filter.Gain *= 0.5;
        }

        private bool _disposed = false; 

        private readonly GainFilter _filter = new GainFilter();

        public string Information
        {
            get
            {
                // Returns null when no tracker is found. Otherwise it returns the keyword and
                // number separated by spaces.
                if (!Initialize())
                    return null;
                var hwKeyWord = HiruNativeMethods.getHWKeyword();
                var hwNumber = HiruNativeMethods.getHWNumber();
                return $"IrisbondHiru {hwKeyWord} {hwNumber} "; // Design Specification: always make string end in space
            }
        }

        private EyeDetectionStatus eyeDetectionStatus;
        public EyeDetectionStatus EyeDetectionStatus
        {
            get
            {
                // Resets the stored value to NoEyes whenever tracking is not active, so a stale
                // TwoEyes or OneEye from the last OnData is never reported. This also calls
                // Initialize twice: once directly and once through the DeviceStatus getter.
                if (!Initialize() || DeviceStatus != DeviceStatus.Tracking)
                    EyeDetectionStatus = EyeDetectionStatus.NoEyes;

                return eyeDetectionStatus;
            }
            private set
            {
                if (eyeDetectionStatus != value)
                    Logger.Trace($"EyeDetectionStatus {value}");
                eyeDetectionStatus = value;
            }
        }
        
        private DeviceStatus deviceStatus;
        public DeviceStatus DeviceStatus
        {
            get
            {
                // The first call can block for up to TrackerDetectTimeoutMilliseconds while the
                // probe runs. After a successful probe it returns at once from the cache.
                Initialize();
                return deviceStatus;
            }
            private set
            {
                if (deviceStatus != value)
                    Logger.Debug($"DeviceStatus {value}");
                deviceStatus = value;
            }
        }

        public bool Connect()
        {
            Logger.Trace("Connect");
            if (!Initialize())
            {
                GazeError?.Invoke(this, new NotFoundEventArgs());
                return false;
            }
            Logger.Trace("Calling start()");
            // start() is reached only after Initialize has confirmed the tracker and loaded a
            // calibration.
            var status = HiruNativeMethods.start();
            switch (status)
            {
                case START_STATUS.CAMERA_ERROR:
                    DeviceStatus = DeviceStatus.ConnectionError;
                    Logger.Warn("start() CAMERA_ERROR");
                    // These errors are raised asynchronously on a pool thread. This is unlike the
                    // NotFound and unknown-status cases, which are raised synchronously.
                    Task.Run(() => GazeError?.Invoke(this, new MessageEventArgs("CAMERA_ERROR")));
                    break;
                case START_STATUS.CAMERA_IN_USE:
                    DeviceStatus = DeviceStatus.TrackingUnavailable;
                    Logger.Warn("start() CAMERA_IN_USE");
                    Task.Run(() => GazeError?.Invoke(this, new MessageEventArgs("CAMERA_IN_USE")));
                    break;
                case START_STATUS.INVALID_LICENSE:
                    DeviceStatus = DeviceStatus.InvalidLicense;
                    Logger.Warn("start() INVALID_LICENSE");
                    Task.Run(() => GazeError?.Invoke(this, new MessageEventArgs("INVALID_LICENSE")));
                    break;
                // NO_CAMERA is logged at debug level only and, unlike the other failures, raises
                // no GazeError.
                case START_STATUS.NO_CAMERA:
                    DeviceStatus = DeviceStatus.NotAvailable;
                    Logger.Debug("start() NO_CAMERA");
                    break;
                case START_STATUS.QT_GUI_ERROR:
                    DeviceStatus = DeviceStatus.UnknownError;
                    Logger.Warn("start() QT_GUI_ERROR");
                    Task.Run(() => GazeError?.Invoke(this, new MessageEventArgs("QT_GUI_ERROR")));
                    break;
                case START_STATUS.START_OK:
                    DeviceStatus = DeviceStatus.Tracking;
                    Logger.Debug("start() START_OK");
                    break;
                case START_STATUS.INVALID_LICENSE_NO_INTERNET:
                    DeviceStatus = DeviceStatus.InvalidLicense;
                    Logger.Warn("start() INVALID_LICENSE_NO_INTERNET");
                    Task.Run(() => GazeError?.Invoke(this, new MessageEventArgs("INVALID_LICENSE_NO_INTERNET")));
                    break;
                case START_STATUS.HIRU_NEEDS_UPDATE:
                    DeviceStatus = DeviceStatus.NeedsUpdate;
                    Logger.Warn("start() HIRU_NEEDS_UPDATE");
                    Task.Run(() => GazeError?.Invoke(this, new MessageEventArgs("HIRU_NEEDS_UPDATE")));
                    break;
                default:
                    DeviceStatus = DeviceStatus.NotAvailable;
                    Logger.Error($"start() UNKNOWN_STATUS:{status}");
                    // An unnamed status is reported with its numeric value as the message, raised
                    // synchronously on the calling thread.
                    GazeError?.Invoke(this, new MessageEventArgs($"{status}"));
                    break;
            };
            // Every status except START_OK leaves DeviceStatus other than Tracking, so the native
            // side is stopped and the data callback is never registered.
            if (DeviceStatus != DeviceStatus.Tracking)
            {
                HiruNativeMethods.stop();
                return false;
            };
            HiruNativeMethods.setDataCallback(onDataCallback);
            return true;
        }

        /// <summary>
        /// Set only inside the probe after a calibration has loaded, and never cleared. After one
        /// success, Initialize skips the probe and depends only on _disposed.
        /// </summary>
        private bool _trackerIsPresentCache = false;

        /// <returns><c>true</c> if tracker is present.</returns>
        /// <remarks>
        /// <para>
        /// Has a timeout (currently 10 sec), because trackerIsPresent() may take an indefinite period of time!!!
        /// </para>
        /// </remarks>
        private bool Initialize()
        {
            // Checked before the cache, so a disposed instance reports no tracker even if one was
            // found earlier.
            if (_disposed)
                return false;
            
            if(_trackerIsPresentCache)
                return true;
           
            Logger.Trace("Initialization");
            var s = new Stopwatch();
            s.Start();
            // The probe runs on a pool thread so the wait below can give up. A timeout reaches the
            // catch block as a TimeoutException inside an AggregateException.
            var detectTask = System.Threading.Tasks.Task.Run(() =>
			{
				Logger.Trace("calling trackerIsPresent()");
				try
				{
					if (HiruNativeMethods.trackerIsPresent())
					{
						Logger.Debug($"trackerIsPresent()");
						// Only NotAvailable is moved to Initializing. Any other status, such as
						// Tracking after an earlier Connect, is left as it is.
						if (deviceStatus == DeviceStatus.NotAvailable)
						{
							// Initializing trackers is a slow process, and could take more than a few seconds,
							// therefore, we do not want to wait for "on eye data".
							// This also conforms with the TobiiGazeDevice, 
							// which sets DeviceStatus to Initializing in TryToStartGazeDevice(). 
							DeviceStatus = DeviceStatus.Initializing; 
						}

                        // SortedList keeps keys in ascending order, so the latest date ends up
                        // last. Add throws on a null key, which the checks below guard against,
                        // and on a duplicate key, which would escape the probe's catches and make
                        // Initialize return false.
                        SortedList<DateTime?, (string label, string calibrationString)> calibrations = 
                            new SortedList<DateTime?, (string, string)>();
						
                        if (Grid3.HiruCalibrationDate != null)
                        {
                            calibrations.Add(Grid3.HiruCalibrationDate, ("Grid3", Grid3.HiruCalibrationString));
                        }
                        if (MindExpress.HiruCalibrationDate != null)
                        {
                            calibrations.Add(MindExpress.HiruCalibrationDate, ("Mind Express", MindExpress.HiruCalibrationString));
                        }
                        if (EasyClick.HiruCalibrationDate != null)
                        {
                            calibrations.Add(EasyClick.HiruCalibrationDate, ("EasyClick", EasyClick.HiruCalibrationString));
                        }
                        
                        // For example, if Grid3 is dated earlier than EasyClick and MindExpress
                        // has no date, the list holds two entries and the EasyClick calibration
                        // string is loaded.
                        if (calibrations.Count > 0)
                        {
                            // the most recent calibration will be at the end of the list:
                            var mostRecentCalibration = calibrations.Last().Value;
                            HiruNativeMethods.loadCalibrationChar(mostRecentCalibration.calibrationString); // gets copied, so no memory managment is needed here
                            Logger.Debug($"Hiru calibration loaded from {mostRecentCalibration.label}.");
                        }
                        else
                        {
                            HiruNativeMethods.loadDefaultCalibrationChar();// gets copied, so no memory managment is needed here
                            Logger.Debug($"Hiru default calibration loaded.");
                        }
                        // The cache is set only after a calibration has been loaded, so a probe
                        // that throws partway through is retried on the next call.
                        _trackerIsPresentCache = true;
                        return true;
					}
                    else
                    {
                        Logger.Debug($"!trackerIsPresent()");
                    }
				}
				catch (DllNotFoundException)
				{
					Logger.Trace($"DllNotFoundException");
				}
				catch (TypeInitializationException)
				{
					// happens if running unit tests or installer... 
					Logger.Trace($"TypeInitializationException");
				}
                // Reached when no tracker is found or the library cannot be loaded. Either way the
                // device is marked NotAvailable.
                DeviceStatus = DeviceStatus.NotAvailable;
                return false;
			}
			).TimeoutAfter(TrackerDetectTimeoutMilliseconds);

            try
            {
                // Blocks the caller until the probe finishes or times out. Exceptions from the
                // task arrive wrapped in an AggregateException.
                var detected = detectTask.Result;
                Logger.Debug($"{(detected ? "Detected" : "Not Detected")} after {s.ElapsedMilliseconds}");
                return detectTask.Result;
            }
            catch (AggregateException ae)
            {
                // Only the first inner exception is inspected. A timeout is logged at debug level,
                // and anything else as a warning, before returning false.
                var ex = ae.InnerExceptions[0];
                if (ex is TimeoutException)
                {
                    Logger.Debug($"Timeout detecting eye tracker after {s.ElapsedMilliseconds}");
                }
                else
                {
                    Logger.Warn(ex, $"Initialize: {ex.Message}");
                }
            }
            return false;
        }

		/// <summary>
		/// Gaze position is taken from the raw coordinates and smoothed by _filter here. The
		/// eye-detection flags decide the reported EyeDetectionStatus.
		/// </summary>
		public void OnData(long timestamp, float pointOfGazeX, float pointOfGazeY, float pointOfGazeRawX, float pointOfGazeRawY, int screenWidth, int screenHeight,
            bool detectedL, bool detectedR, int resWidth, int resHeight,
            float leftEyeX, float leftEyeY, float leftEyeSize, float rightEyeX, float rightEyeY, float rightEyeSize, float distanceFactor)
        {
            var x = pointOfGazeRawX;
            var y = pointOfGazeRawY;

            if (detectedL || detectedR)
            {
                if (detectedL && detectedR)
                {
                    EyeDetectionStatus = EyeDetectionStatus.TwoEyes;
				}
				else
                {
                    EyeDetectionStatus = EyeDetectionStatus.OneEye;
                }

                // Filter update!
                var args = _filter.Update(new GazeEventArgs(x, y, timestamp, false, eyeDetectionStatus));

				GazePoint?.Invoke(this, args);
            }
            else
            {
                EyeDetectionStatus = EyeDetectionStatus.NoEyes;
                // NaN coordinates signal that no gaze point exists for this timestamp. Subscribers
                // still receive the frame and its NoEyes status.
                GazePoint?.Invoke(this, new GazeEventArgs(Double.NaN, Double.NaN, timestamp, false, eyeDetectionStatus));
            }
        }

		public async Task<bool> Calibrate(Window parentWindow)
        {
			Logger.Trace("Calibrate");
			calibrationTaskCompletionSource = new TaskCompletionSource<bool>();

            // The results callback is registered before the calibration starts, so a result cannot
            // arrive without a handler. The field delegate keeps it alive.
            HiruNativeMethods.setCalibrationResultsCallback(onCalibrationResultsCallback);
            // Starts a calibration with nine points.
            HiruNativeMethods.startCalibration(9);

            // There is no await before this line, so the native wait, limited to one minute,
            // blocks the caller's thread. Its returned status is not used; the outcome comes only
            // through the completion source.
            HiruNativeMethods.waitForCalibrationToEnd(1);

            // Completes when OnCalibrationResults sets the result: true for a finished
            // calibration, false for a cancelled one.
            return await calibrationTaskCompletionSource.Task;
        }

		/// <summary>
		/// Relies on Calibrate having created calibrationTaskCompletionSource before the native
		/// side reports results.
		/// </summary>
		public void OnCalibrationResults(double leftPrecisionError, double leftAccuracyError, double rightPrecisionError, double rightAccuracyError, double combinedPrecisionError, double combinedAccuracyError, bool canceled)
		{
			Logger.Trace("Calibration ended.");
			// The result is false when the native side reports the calibration was cancelled.
			// SetResult throws if results arrive twice for the same calibration.
			calibrationTaskCompletionSource.SetResult(!canceled);
		}

		/// <summary>
		/// Going through the property setters logs any status change. The _disposed flag is set
		/// first, so any getter called afterwards reports NotAvailable or NoEyes without probing
		/// the tracker again.
		/// </summary>
		public void Dispose()
		{
            _disposed = true;
            EyeDetectionStatus = EyeDetectionStatus.NoEyes;
            DeviceStatus = DeviceStatus.NotAvailable;
            try
            {
                // stop() is called even if Connect never succeeded. The catches below absorb
                // failures from a native fault or a library that cannot be loaded, so Dispose does
                // not throw for these cases.
                HiruNativeMethods.stop();
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                Logger.Debug($"stop() SEHException");
            }
            catch (DllNotFoundException)
            {
            }
            catch (TypeInitializationException)
            {
                // occurs if running unit tests or install
            }
        }
    }
}
