/*
 * Wraps an Irisbond Duo tracker reached through DuoNativeMethods, where detection, start-up, gaze
 * data and calibration are all native calls and callbacks. Initialize detects the tracker on a
 * pool thread under a timeout and caches a positive result, and the status and information members
 * call it before answering. Connect starts tracking, maps the start status to DeviceStatus and
 * registers OnData only when tracking has started. OnData classifies the eyes, filters the raw
 * gaze point and raises GazePoint on whichever thread the native side calls it from. Calibrate
 * awaits a TaskCompletionSource that OnCalibrationResults completes.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using NLog;

namespace DalraNo.GazeInput.Irisbond
{
	public class Duo : IGazeDevice
	{
		#region NLog
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		#endregion

		public event EventHandler<MessageEventArgs> GazeError;
		public event EventHandler<GazeEventArgs> GazePoint;
		
		/// <summary>
		/// Bounds how long Initialize blocks its caller while the native presence check runs.
		/// </summary>
		private const int TrackerDetectTimeoutMilliseconds = 10000; // 10 seconds

		private bool _disposed = false;
		/// <summary>
		/// Holding the callback delegates in fields keeps them reachable for as long as this
		/// object, while native code may still call them.
		/// </summary>
		private readonly DuoNativeMethods.DATA_CALLBACK onDataCallback;
		private readonly DuoNativeMethods.CALIBRATION_RESULTS_CALLBACK onCalibrationResultsCallback;
		/// <summary>
		/// Replaced by each Calibrate call; OnCalibrationResults completes whichever source is
		/// current at that moment.
		/// </summary>
		private TaskCompletionSource<bool> calibrationTaskCompletionSource;
		/// <summary>
		/// Shared by every OnData call, so all filtered samples pass through one filter instance.
		/// </summary>
		private readonly GainFilter _filter = new GainFilter();

		// constructor
		public Duo()
		{
			onDataCallback = OnData;
			onCalibrationResultsCallback = OnCalibrationResults;
		}

		public string Information
		{
			get
			{
				if (!Initialize())
				{
					return null;
				}

				// If reading the hardware number throws, the exception is swallowed and the string
				// ends with an empty field.
				var keyword = DuoNativeMethods.getHWKeyword();
				var number = string.Empty;
				try
				{
					number = DuoNativeMethods.getHWNumber();
				}
				catch
				{
				}
				return $"IrisbondDuo {keyword} {number}";
			}
		}

		private EyeDetectionStatus eyeDetectionStatus;
		public EyeDetectionStatus EyeDetectionStatus
		{
			get
			{
				// Reports NoEyes whenever no tracker is found or tracking has not been started;
				// reading DeviceStatus here runs Initialize again, which returns at once when the
				// tracker is cached.
				if (!Initialize() || (DeviceStatus != DeviceStatus.Tracking))
					EyeDetectionStatus = EyeDetectionStatus.NoEyes;

				return eyeDetectionStatus;
			}
			private set
			{
				if (eyeDetectionStatus != value) Logger.Trace($"EyeDetectionStatus {value}");
				eyeDetectionStatus = value;
			}
		}

		private DeviceStatus deviceStatus;
		public DeviceStatus DeviceStatus
		{
			get
			{
				// Initialize runs only for its effect on deviceStatus; the value is set by
				// Connect, Initialize and Dispose and is never re-read from the hardware.
				Initialize();
				return deviceStatus;
			}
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
				GazeError?.Invoke(this, new NotFoundEventArgs());
				return false;
			}
			Logger.Trace("Calling start()");
			var status = DuoNativeMethods.start();
			// Each failing start status maps to its own DeviceStatus, and most raise GazeError
			// asynchronously on a pool thread. NO_CAMERA only logs, and an unknown status
			// raises it synchronously.
			switch (status)
			{
				case Enums.START_STATUS.CAMERA_ERROR:
					DeviceStatus = DeviceStatus.ConnectionError;
					Logger.Warn("start() CAMERA_ERROR");
					Task.Run(() => GazeError?.Invoke(this, new MessageEventArgs("CAMERA_ERROR")));
					break;
				case Enums.START_STATUS.CAMERA_IN_USE:
					DeviceStatus = DeviceStatus.TrackingUnavailable;
					Logger.Warn("start() CAMERA_IN_USE");
					Task.Run(() => GazeError?.Invoke(this, new MessageEventArgs("CAMERA_IN_USE")));
					break;
				case Enums.START_STATUS.INVALID_LICENSE:
					DeviceStatus = DeviceStatus.InvalidLicense;
					Logger.Warn("start() INVALID_LICENSE");
					Task.Run(() => GazeError?.Invoke(this, new MessageEventArgs("INVALID_LICENSE")));
					break;
				case Enums.START_STATUS.NO_CAMERA:
					DeviceStatus = DeviceStatus.NotAvailable;
					Logger.Debug("start() NO_CAMERA");
					break;
				case Enums.START_STATUS.QT_GUI_ERROR:
					DeviceStatus = DeviceStatus.UnknownError;
					Logger.Warn("start() QT_GUI_ERROR");
					Task.Run(() => GazeError?.Invoke(this, new MessageEventArgs("QT_GUI_ERROR")));
					break;
				case Enums.START_STATUS.START_OK:
					DeviceStatus = DeviceStatus.Tracking;
					Logger.Debug("start() START_OK");
					break;
				case Enums.START_STATUS.INVALID_LICENSE_NO_INTERNET:
					DeviceStatus = DeviceStatus.InvalidLicense;
					Logger.Warn("start() INVALID_LICENSE_NO_INTERNET");
					Task.Run(() => GazeError?.Invoke(this, new MessageEventArgs("INVALID_LICENSE_NO_INTERNET")));
					break;
				case Enums.START_STATUS.HIRU_NEEDS_UPDATE:
					DeviceStatus = DeviceStatus.NeedsUpdate;
					Logger.Warn("start() HIRU_NEEDS_UPDATE");
					Task.Run(() => GazeError?.Invoke(this, new MessageEventArgs("HIRU_NEEDS_UPDATE")));
					break;
				default:
					DeviceStatus = DeviceStatus.NotAvailable;
					{
						Logger.Error($"start() UNKNOWN_STATUS:{status}");
						GazeError?.Invoke(this, new MessageEventArgs($"{status}"));
						break;
					}
			}
			// Every status except START_OK leaves DeviceStatus off Tracking, so start() is undone
			// with stop() and no data callback is registered.
			if (DeviceStatus != DeviceStatus.Tracking)
			{
				DuoNativeMethods.stop();
				return false;
			}
			// Registered only after a successful start, so OnData begins firing only once tracking
			// is running.
			DuoNativeMethods.setDataCallback(onDataCallback);
			return true;
		}

		/// <summary>
		/// Set only by the detection task and never cleared, so each instance has to detect the
		/// tracker successfully at most once.
		/// </summary>
		private bool _trackerIsPresentCache = false;
		private bool Initialize()
		{
			if (_disposed)
				return false;

			// disconnect will be detected when there is no incoming data.
			if (_trackerIsPresentCache)
				return true;

			// Times detection only for the trace and debug log lines below.
			var stopwatch = new Stopwatch();
			stopwatch.Start();
			var task = Task.Run(() =>
			{
				try
				{
					// When a Hiru tracker is present, detection reports no Duo and returns without
					// touching deviceStatus.
					if (HiruNativeMethods.trackerIsPresent())
					{
						return false;
					}
					if (DuoNativeMethods.trackerIsPresent())
					{
						// Only a NotAvailable status is promoted, so a status set by Connect is
						// not overwritten.
						if (deviceStatus == DeviceStatus.NotAvailable)
							DeviceStatus = DeviceStatus.Initializing;
						_trackerIsPresentCache = true; // tracker detection is slow, so cache it
						return true;
					}
				}
				catch (DllNotFoundException)
				{
					Logger.Trace("DllNotFoundException");
				}
				catch (TypeInitializationException)
				{
					Logger.Trace("TypeInitializationException");
				}

				// Reached when neither tracker is present or a native library failed to load or
				// initialise.
				DeviceStatus = DeviceStatus.NotAvailable;
				return false;
			}).TimeoutAfter(TrackerDetectTimeoutMilliseconds);

			try
			{
				// Result blocks the calling thread until the detection task finishes or the
				// timeout given to TimeoutAfter expires; failures arrive wrapped in an
				// AggregateException.
				var found = task.Result;
				Logger.Trace($"{(found ? "Detected" : "Not Detected")} after {stopwatch.ElapsedMilliseconds}");
				return found;
			}
			catch (AggregateException ae)
			{
				// Only the first inner exception is inspected; a timeout is logged at Debug and
				// anything else as a warning, and both report no tracker.
				var e = ae.InnerExceptions[0];
				if (e is TimeoutException)
				{
					Logger.Debug($"Timeout detecting eye tracker after {stopwatch.ElapsedMilliseconds}");
				}
				else
				{
					Logger.Warn(e, $"Initialize: {e.Message}");
				}
				return false;
			}
		}

		public void OnData(
			long timestamp,
			float pointOfGazeX, float pointOfGazeY,
			float pointOfGazeRawX, float pointOfGazeRawY,
			int screenWidth, int screenHeight,
			bool detectedL, bool detectedR,
			int resWidth, int resHeight,
			float leftEyeX, float leftEyeY, float leftEyeSize,
			float rightEyeX, float rightEyeY, float rightEyeSize,
			float distanceFactor)
		{
			// Uses the raw gaze coordinates unchanged and keeps the device's own timestamp, unlike
			// the EyeTech readers, which scale percentages and stamp with
			// Constants.CurrentTimeStamp().
			float x = pointOfGazeRawX;
			float y = pointOfGazeRawY;
			// With neither eye detected a NaN sample is raised unfiltered; one eye gives OneEye,
			// both give TwoEyes, and either way the sample goes through the filter.
			if (!detectedL && !detectedR)
			{
				EyeDetectionStatus = EyeDetectionStatus.NoEyes;
				GazePoint?.Invoke(this, new GazeEventArgs(double.NaN, double.NaN, timestamp, false, eyeDetectionStatus));
			}
			else
			{
				if (detectedL && detectedR)
				{
					EyeDetectionStatus = EyeDetectionStatus.TwoEyes;
				}
				else
				{
					EyeDetectionStatus = EyeDetectionStatus.OneEye;
				}
				var args = _filter.Update(new GazeEventArgs(x, y, timestamp, false, eyeDetectionStatus));
				GazePoint?.Invoke(this, args);
			}
		}

		public async Task<bool> Calibrate(Window parentWindow)
		{
			Logger.Trace("Calibrate");
			// A fresh source is created and the results callback registered before calibration
			// starts, so a result that arrives during the native calls has somewhere to go.
			calibrationTaskCompletionSource = new TaskCompletionSource<bool>();
			DuoNativeMethods.setCalibrationResultsCallback(onCalibrationResultsCallback);
			DuoNativeMethods.startCalibration(9);
			DuoNativeMethods.waitForCalibrationToEnd(1);
			// The await ends only when OnCalibrationResults sets the result on this source.
			return await calibrationTaskCompletionSource.Task;
		}

		public void OnCalibrationResults(
				 double leftPrecisionError, double leftAccuracyError,
				 double rightPrecisionError, double rightAccuracyError,
				 double combinedPrecisionError, double combinedAccuracyError,
				 bool canceled)
		{
			Logger.Trace("Calibration ended.");
			// Completes with true whatever the error values are, unless canceled is set. A
			// second result for the same source would throw.
			calibrationTaskCompletionSource.SetResult(!canceled);
		}

		public void Dispose()
		{
			// No reader thread exists here. _disposed makes Initialize return false, which keeps
			// EyeDetectionStatus at NoEyes and stops detection even though the presence cache
			// stays set.
			_disposed = true;
			EyeDetectionStatus = EyeDetectionStatus.NoEyes;
			DeviceStatus = DeviceStatus.NotAvailable;
			try
			{
				// Failures to load or initialise the native library are ignored, so Dispose
				// completes on machines without the Duo runtime.
				DuoNativeMethods.stop();
			}
			catch (DllNotFoundException)
			{ }
			catch (TypeInitializationException)
			{ }
		}
	}
}
