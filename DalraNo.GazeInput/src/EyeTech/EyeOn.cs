/*
 * Drives an eye tracker through the QuickLink2 API. Initialize picks the first enumerated device
 * lazily, and every public member calls it before touching the device. The chosen id stays in
 * _deviceId until Dispose. Connect starts the device and a background reader thread that loops on
 * GetFrame, maps each frame to screen pixels, smooths it through the shared GainFilter and raises
 * GazePoint on that thread. DeviceStatus and Information query the device on demand and raise
 * GazeError when an API call fails. Dispose sets _disposed first, which ends the reader loop and
 * makes later Initialize calls fail.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using NLog;
using QuickLink2DotNet;

namespace DalraNo.GazeInput.EyeTech
{
	public class EyeOn : IGazeDevice
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		public event EventHandler<GazeEventArgs> GazePoint;
		public event EventHandler<MessageEventArgs> GazeError;
		/// <summary>
		/// Set only by Dispose and never cleared; the reader loop and Initialize both test it, so a
		/// disposed instance cannot pick a device or read frames again.
		/// </summary>
		private bool _disposed = false;
		/// <summary>
		/// One filter instance is reused for every valid frame that the reader loop receives.
		/// </summary>
		private readonly GainFilter _filter = new GainFilter();
		private int _deviceId = 0;
		private Thread _readThread;
		/// <summary>
		/// Frame buffer that GetFrame fills by reference on each pass of the reader loop; only the
		/// reader thread uses it.
		/// </summary>
		private QLFrameData _frameData;
		
		public string Information
		{
			get
			{
				// Either API call failing logs a warning, raises GazeError and yields null, so
				// callers get a complete string or nothing.
				if (!Initialize()) { return null; }
				QLError error;
				if ((error = QuickLink2API.QLDevice_GetInfo(_deviceId, out QLDeviceInfo info)) != QLError.Success)
				{
					Logger.Warn($"QLDevice_GetInfo {error}");
					GazeError?.Invoke(this, new MessageEventArgs(error.ToString()));
					return null;
				}
				var sb = new StringBuilder(32);
				// The builder's capacity of 32 is passed as the size of the buffer the API writes
				// the version text into.
				if ((error = QuickLink2API.QLAPI_GetVersion(sb.Capacity, sb)) != QLError.Success)
				{
					Logger.Warn($"QLAPI_GetVersion {error}");
					GazeError?.Invoke(this, new MessageEventArgs(error.ToString()));
					return null;
				}
				return $"EyeOn {info.modelName} {info.serialNumber} {sb}";
			}
		}

		private EyeDetectionStatus eyeDetectionStatus;
		public EyeDetectionStatus EyeDetectionStatus
		{
			get { return eyeDetectionStatus; }
			private set
			{
				// Logs only on a change, so the per-frame assignments from the reader loop do not
				// flood the trace log.
				if (eyeDetectionStatus != value) Logger.Trace($"EyeDetectionStatus {value}");
				eyeDetectionStatus = value;
			}
		}
		private DeviceStatus deviceStatus;
		public DeviceStatus DeviceStatus
		{
			get
			{
				// With no device the status is forced to NotAvailable; otherwise it is re-read
				// from the device on every get, and a failed read is reported as ConnectionError.
				if (!Initialize() || (_deviceId == 0))
				{
					DeviceStatus = DeviceStatus.NotAvailable;
					return deviceStatus;
				}
				QLError error;
				if ((error = QuickLink2API.QLDevice_GetStatus(_deviceId, out QLDeviceStatus qlDeviceStatus)) != QLError.Success)
				{
					Logger.Warn($"QLDevice_GetStatus {error}");
					GazeError?.Invoke(this, new MessageEventArgs(error.ToString()));
					DeviceStatus = DeviceStatus.ConnectionError;
					return deviceStatus;
				}
				switch (qlDeviceStatus)
				{
					// An initialized device that does not track yet is still starting up.
					case QLDeviceStatus.QL_DEVICE_STATUS_INITIALIZED:
						DeviceStatus = DeviceStatus.Initializing;
						break;
					case QLDeviceStatus.QL_DEVICE_STATUS_TRACKING:
						DeviceStatus = DeviceStatus.Tracking;
						break;
					case QLDeviceStatus.QL_DEVICE_STATUS_TRACKING_PAUSED:
						DeviceStatus = DeviceStatus.TrackingPaused;
						break;
					case QLDeviceStatus.QL_DEVICE_STATUS_TRACKING_LOST:
						DeviceStatus = DeviceStatus.TrackingUnavailable;
						break;
					case QLDeviceStatus.QL_DEVICE_STATUS_UNKNOWN:
					default:
						DeviceStatus = DeviceStatus.NotAvailable;
						break;
				}
				return deviceStatus;
			}
			private set
			{
				if (deviceStatus != value) Logger.Debug($"DeviceStatus {value}");
				deviceStatus = value;
			}
		}

		/// <summary>
		/// Calibrates through QuickLink2; true when the calibration is applied.
		/// </summary>
		public System.Threading.Tasks.Task<bool> Calibrate(Window parentWindow)
		{
			return Initialize() ? QuickLinkCalibration.Run(_deviceId, parentWindow) : System.Threading.Tasks.Task.FromResult(false);
		}

		public bool Connect()
		{
			Logger.Trace("Connect");
			if (!Initialize())
			{
				GazeError?.Invoke(this, new NotFoundEventArgs());
				return false;
			}
			QLError error;
			if ((error = QuickLink2API.QLDevice_Start(_deviceId)) != QLError.Success)
			{
				GazeError?.Invoke(this, new StartFailedEventArgs(error.ToString()));
				return false;
			}
			// A second Connect while the reader is alive starts the device again but keeps the
			// running thread, so only one loop reads frames; IsBackground keeps the thread from
			// holding the process open.
			if (_readThread?.IsAlive != true)
			{
				_readThread = new Thread(ReadEyeGaze) { IsBackground = true, Name = "EyeOnReader" };
				_readThread.Start();
			}
			Logger.Trace("QLDevice_Start OK");
			return true;
		}

		private void ReadEyeGaze()
		{
			// _disposed is checked only between GetFrame calls, so Dispose's Join waits until the
			// current call returns.
			while (!_disposed)
			{
				QLError error;
				if ((error = QuickLink2API.QLDevice_GetFrame(_deviceId, 10000, ref _frameData)) != QLError.Success)
				{
					GazeError?.Invoke(this, new ReadDataEventArgs($"QLDevice_GetFrame {error}"));
				}
				else if (_frameData.WeightedGazePoint.Valid)
				{
					// Eye state comes from the per-eye Found flags, not from gaze validity: a
					// valid gaze point with neither eye found is labelled NoEyes and is still
					// sent.
					if (_frameData.LeftEye.Found && _frameData.RightEye.Found)
					{
						EyeDetectionStatus = EyeDetectionStatus.TwoEyes;
					}
					else if (_frameData.LeftEye.Found || _frameData.RightEye.Found)
					{
						EyeDetectionStatus = EyeDetectionStatus.OneEye;
					}
					else
					{
						EyeDetectionStatus = EyeDetectionStatus.NoEyes;
					}
					// The weighted gaze point is treated as a percentage of the primary screen
					// before filtering, e.g. x = 50 on a 1920-pixel-wide screen gives 960.
					var args = _filter.Update(new GazeEventArgs(
						 _frameData.WeightedGazePoint.x * Screen.PrimaryScreen.Bounds.Width / 100f,
						 _frameData.WeightedGazePoint.y * Screen.PrimaryScreen.Bounds.Height / 100f,
						 Constants.CurrentTimeStamp(),
						 false,
						 eyeDetectionStatus)
					);
					GazePoint?.Invoke(this, args);
				}
				else
				{
					// An invalid gaze point becomes NaN coordinates and bypasses the filter, so
					// listeners still get a timestamped sample.
					EyeDetectionStatus = EyeDetectionStatus.NoEyes;
					GazePoint?.Invoke(this, new GazeEventArgs(double.NaN, double.NaN, Constants.CurrentTimeStamp(), false, eyeDetectionStatus));
				}
			}
		}

		private bool Initialize()
		{
			if (_disposed)
				return false;

			if (_deviceId != 0)
			{
				return true;
			}

			QLError error;
			// Enumerate receives the array capacity in deviceCount and writes back the number
			// found; only deviceIDs[0] is used.
			int[] deviceIDs = new int[100];
			int deviceCount = 100;
			try
			{
				error = QuickLink2API.QLDevice_Enumerate(ref deviceCount, deviceIDs);
			}
			catch (DllNotFoundException)
			{
				// A native library that cannot be loaded counts as no device rather than an error,
				// so such machines simply report NotAvailable.
				Logger.Trace("QLDevice_Enumerate DllNotFound");
				return false;
			}
			catch (BadImageFormatException)
			{
				Logger.Trace("QLDevice_Enumerate BadImageFormat");
				return false;
			}

			if (error != QLError.Success)
			{
				Logger.Warn($"QLDevice_Enumerate() {error}");
				return false;
			}
			if (deviceCount == 0)
			{
				Logger.Trace("No devices present");
				return false;
			}
			if (deviceCount == 1)
			{
				Logger.Trace("One device found");
				_deviceId = deviceIDs[0];
			}
			else if (deviceCount > 1)
			{
				Logger.Trace($"QLDevice_Enumerate() found {deviceCount} devices, selecting first device");
				_deviceId = deviceIDs[0];
			}

			// _deviceId is already set here, so later calls take the early return above and do not
			// repeat enumeration or settings creation.
			if ((error = QuickLink2API.QLSettings_Create(0, out _)) != QLError.Success)
			{
				Logger.Warn($"QLSettings_Create() {error}");
				return false;
			}

			// Only moves out of NotAvailable, so a status already read from the device is not
			// overwritten.
			if (deviceStatus == DeviceStatus.NotAvailable)
				DeviceStatus = DeviceStatus.Initializing;

			return true;
		}

		public void Dispose()
		{
			// Set before joining, so the reader loop exits on its next check.
			_disposed = true;
			if (_readThread?.IsAlive ?? false)
			{
				_readThread.Join();
				_readThread = null;
			}
			// Statuses are reset before the device is stopped, so they read NotAvailable even if
			// Stop_All fails.
			EyeDetectionStatus = EyeDetectionStatus.NoEyes;
			DeviceStatus = DeviceStatus.NotAvailable;
			try
			{
				var error = QuickLink2API.QLDevice_Stop_All();
				if (error != QLError.Success)
				{
					Logger.Warn($"QLDevice_Stop_All {error}");
				}
				else
				{
					Logger.Trace("Dispose QLDevice_Stop_All OK");
				}
			}
			catch (DllNotFoundException)
			{

			}
			catch (Exception e)
			{
				// A missing library is ignored silently; any other exception from Stop_All is
				// logged and kept inside Dispose.
				Logger.Warn("QLDevice_Stop_All " + e.Message);
			}
			// Cleared last; with _disposed set, Initialize will not choose a device again.
			_deviceId = 0;
		}
	}
}
