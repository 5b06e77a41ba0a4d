/*
 * Adapts a Tobii EyeX host to IGazeDevice. Initialize lazily creates and starts one EyeXHost, and
 * it runs from Connect and from the Information and DeviceStatus getters, so reading either
 * property can start the host or raise GazeError. Connect opens one lightly filtered gaze stream,
 * whose samples pass through HandleGazeData and the GainFilter and go out as GazePoint events. The
 * status properties cache their last value in backing fields and log only when it changes.
 * Calibrate asks the engine to recalibrate and completes when the device reports Tracking again.
 * After Dispose, Initialize returns false, so Connect and the properties take their failure paths.
 */
namespace DalraNo.GazeInput.Tobii
{
	using System;
	using System.Threading.Tasks;
	using System.Windows;
	using global::Tobii.EyeX.Client;
	using global::Tobii.EyeX.Framework;
	using EyeXFramework;
	using NLog;

	/// <summary>
	/// Gaze Data Provider for Tobii Eye Tracker.
	/// </summary>
	public class EyeX : IGazeDevice
	{
		/// <summary>
		/// Current location at which the user is calculated to gaze at.
		/// </summary>
		public event EventHandler<GazeEventArgs> GazePoint;

		/// <summary>
		/// Failed to find or receive information from Gaze Input Device.
		/// </summary>
		public event EventHandler<MessageEventArgs> GazeError;

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private bool _disposed = false;
		private EyeXHost _eyeXHost;
		private GazePointDataStream _gazeDataStream;
		private readonly GainFilter _filter = new GainFilter();

		/// <summary>
		/// Information about the device and/or version.
		/// </summary>
		public string Information
		{
			get
			{
				if (!Initialize()) return null;
				// GetEngineVersion returns a task, and .Result blocks the caller until the engine
				// answers.
				return string.Format("Tobii EyeX {0}", _eyeXHost.GetEngineVersion().Result);
			}
		}

		private EyeDetectionStatus eyeDetectionStatus = EyeDetectionStatus.TwoEyes;
		/// <summary>
		/// Status of the device when providing data.
		/// </summary>
		public EyeDetectionStatus EyeDetectionStatus
		{
			get
			{
				// Presence counts as two eyes. An unstarted host, an invalid presence value or any
				// other presence value gives NoEyes. The result goes into the backing field that
				// HandleGazeData attaches to each sample, so that field changes only when this
				// getter is read.
				if ((_eyeXHost?.IsStarted ?? false) && _eyeXHost.UserPresence.IsValid && _eyeXHost.UserPresence.Value == UserPresence.Present)
				{
					EyeDetectionStatus = EyeDetectionStatus.TwoEyes;
				}
				else
				{
					EyeDetectionStatus = EyeDetectionStatus.NoEyes;
				}
				return eyeDetectionStatus;
			}
			private set
			{
				if (eyeDetectionStatus != value) Logger.Trace("EyeDetectionStatus {0}", value);
				eyeDetectionStatus = value;
			}
		}

		private DeviceStatus deviceStatus = DeviceStatus.NotAvailable;
		/// <summary>
		/// Status of the device when retreiving data.
		/// </summary>
		public DeviceStatus DeviceStatus
		{
			get
			{
				// If initialization fails, or the engine's status value is not yet valid, the last
				// cached status is returned unchanged.
				if (!Initialize())
				{
					return deviceStatus;
				}
				else if (!_eyeXHost.EyeTrackingDeviceStatus.IsValid)
				{
					return deviceStatus;
				}
				else
				{
					switch (_eyeXHost.EyeTrackingDeviceStatus.Value)
					{
						case global::Tobii.EyeX.Framework.EyeTrackingDeviceStatus.Configuring:
							DeviceStatus = DeviceStatus.Configuring;
							break;
						case global::Tobii.EyeX.Framework.EyeTrackingDeviceStatus.ConnectionError:
							DeviceStatus = DeviceStatus.ConnectionError;
							break;
						case global::Tobii.EyeX.Framework.EyeTrackingDeviceStatus.DeviceNotConnected:
							DeviceStatus = DeviceStatus.DeviceNotConnected;
							break;
						case global::Tobii.EyeX.Framework.EyeTrackingDeviceStatus.Initializing:
							DeviceStatus = DeviceStatus.Initializing;
							break;
						case global::Tobii.EyeX.Framework.EyeTrackingDeviceStatus.InvalidConfiguration:
							DeviceStatus = DeviceStatus.InvalidConfiguration;
							break;
						case global::Tobii.EyeX.Framework.EyeTrackingDeviceStatus.NotAvailable:
							DeviceStatus = DeviceStatus.NotAvailable;
							break;
						case global::Tobii.EyeX.Framework.EyeTrackingDeviceStatus.Tracking:
							DeviceStatus = DeviceStatus.Tracking;
							break;
						case global::Tobii.EyeX.Framework.EyeTrackingDeviceStatus.TrackingPaused:
							DeviceStatus = DeviceStatus.TrackingPaused;
							break;
						case global::Tobii.EyeX.Framework.EyeTrackingDeviceStatus.UnknownError:
							DeviceStatus = DeviceStatus.UnknownError;
							break;
						// Engine values outside the listed ones are reported as UnknownError.
						default:
							DeviceStatus = DeviceStatus.UnknownError;
							break;
					}
					return deviceStatus;
				}
			}
			private set
			{
				if (deviceStatus != value) Logger.Debug("DeviceStatus {0}", value);
				deviceStatus = value;
			}
		}

		/// <summary>
		/// Connected to the device.
		/// </summary>
		/// <returns>True if was able to connect.</returns>
		public bool Connect()
		{
			Logger.Trace("Connect");
			if (!Initialize())
			{
				GazeError?.Invoke(this, new NotFoundEventArgs());
				return false;
			}
			else
			{
				// The stream is created only once, so repeated Connect calls never attach
				// HandleGazeData twice.
				if (_gazeDataStream == null)
				{
					_gazeDataStream = _eyeXHost.CreateGazePointDataStream(GazePointDataMode.LightlyFiltered);
					_gazeDataStream.Next += HandleGazeData;
				}
				return true;
			}
		}

		private bool Initialize()
		{
			// Once disposed, the host is never recreated.
			if (_disposed) return false;
			else if (EyeXHost.EyeXAvailability == global::Tobii.EyeX.Client.EyeXAvailability.NotAvailable)
			{
				DeviceStatus = DeviceStatus.NotAvailable;
				return false;
			}
			else
			{
				if (_eyeXHost == null)
				{
					// A single host is created and reused across calls, and Start runs only while
					// it is not started.
					_eyeXHost = new EyeXHost();
				}
				if (!_eyeXHost.IsStarted)
				{
					_eyeXHost.Start();
				}
				// Availability is checked again after Start. Anything other than Running fails and
				// raises GazeError on every such call.
				if (EyeXHost.EyeXAvailability != global::Tobii.EyeX.Client.EyeXAvailability.Running)
				{
					GazeError?.Invoke(this, new StartFailedEventArgs("EyeX.NotRunning"));
					return false;
				}
				else
				{
					// Only the initial NotAvailable moves to Initializing, so a status already
					// read from the engine is kept.
					if (deviceStatus == DeviceStatus.NotAvailable)
					{
						DeviceStatus = DeviceStatus.Initializing;
					}
					return true;
				}
			}
		}

		private void HandleGazeData(object c, GazePointEventArgs gpea)
		{
			// Valid samples are smoothed by the filter, with the engine timestamp truncated to
			// long. A sample with NaN in either coordinate skips the filter and is sent with NaN,
			// NoEyes and the current clock ticks.
			if (!double.IsNaN(gpea.X) && !double.IsNaN(gpea.Y))
			{
				var ge = _filter.Update(new GazeEventArgs(gpea.X, gpea.Y, (long)gpea.Timestamp, false, eyeDetectionStatus));
				GazePoint?.Invoke(this, ge);
			}
			else
			{
				GazePoint?.Invoke(this, new GazeEventArgs(double.NaN, double.NaN, DateTime.Now.Ticks, false, EyeDetectionStatus.NoEyes));
			}
		}

		/// <summary>
		/// Gaze calibration.
		/// </summary>
		/// <param name="parentWindow">Parent window for the user notification.</param>
		/// <returns>True if calibrated.</returns>
		public async Task<bool> Calibrate(Window parentWindow)
		{
			Logger.Trace("Calibrate");
			var taskCompletionSource = new TaskCompletionSource<bool>();

			// Without a started host the result is false at once.
			if (_eyeXHost?.IsStarted ?? false)
			{
				_eyeXHost.LaunchRecalibration();
				// Declared as null first so the lambda can remove itself. It unsubscribes before
				// SetResult, so a later Tracking report cannot complete the task twice. The
				// returned task stays pending until Tracking is reported.
				EventHandler<EngineStateValue<global::Tobii.EyeX.Framework.EyeTrackingDeviceStatus>> statusChanged = null;
				statusChanged = (s, e) =>
				{
					if (e.Value == global::Tobii.EyeX.Framework.EyeTrackingDeviceStatus.Tracking)
					{
						Logger.Trace("Calibration ended.");
						_eyeXHost.EyeTrackingDeviceStatusChanged -= statusChanged;
						taskCompletionSource.SetResult(true);
					}
				};
				_eyeXHost.EyeTrackingDeviceStatusChanged += statusChanged;
			}
			else
			{
				taskCompletionSource.SetResult(false);
			}

			return await taskCompletionSource.Task;
		}

		/// <summary>
		/// Dispose of resources.
		/// </summary>
		public void Dispose()
		{
			// Setting _disposed first makes later Initialize calls fail, so properties and Connect
			// stop recreating the host.
			_disposed = true;
			EyeDetectionStatus = EyeDetectionStatus.NoEyes;
			DeviceStatus = DeviceStatus.NotAvailable;
			_gazeDataStream = null;
			_eyeXHost?.Dispose();
			_eyeXHost = null;
			GC.SuppressFinalize(this);
		}
	}
}
