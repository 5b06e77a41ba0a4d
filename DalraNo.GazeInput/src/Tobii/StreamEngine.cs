/*
 * Drives the native Tobii Stream Engine through NativeMethods and republishes its gaze samples as
 * GazePoint events. Initialize creates the api, engine and device handles lazily under a lock; it
 * prefers enumerating devices through the engine and falls back to local device URLs when no
 * engine is available. Connect starts one background thread that subscribes the callbacks, then
 * loops waiting for and processing them. The callbacks run on that thread, update
 * EyeDetectionStatus and pass valid points through the GainFilter. Dispose sets _disposed to end
 * the loop, unsubscribes, joins the thread and then destroys device, engine and api in reverse
 * order of creation.
 */
namespace DalraNo.GazeInput.Tobii
{
	using System;
	using System.Runtime.ExceptionServices;
	using System.Threading;
	using System.Windows;
	using NLog;

	/// <summary>
	/// Tobii Gaze Data Provider for Measurement.
	/// </summary>
	public partial class StreamEngine : IGazeDevice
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

		/// <summary>
		/// Guards only Initialize, so concurrent property reads and Connect calls cannot create
		/// handles twice.
		/// </summary>
		private readonly object _lockObject = new object();
		private readonly GainFilter _filter = new GainFilter();
		/// <summary>
		/// Zero means not yet created. Each handle is reset to Zero after it is destroyed, so a
		/// repeated Dispose skips it.
		/// </summary>
		private IntPtr _api = IntPtr.Zero;
		private IntPtr _engine = IntPtr.Zero;
		private IntPtr _device = IntPtr.Zero;
		/// <summary>
		/// Held in fields so the delegates handed to native code stay reachable while subscribed. A
		/// local would let the garbage collector reclaim them while native code still calls them.
		/// </summary>
		private tobii_device_list_change_callback_t DeviceListChangeCallback;
		private tobii_notifications_callback_t DeviceNotificationCallback;
		private tobii_gaze_point_callback_t GazePointCallback;
		private tobii_user_presence_callback_t UserPresenceCallback;
		private Thread _readEngineCallbacksThread;
		private bool _disposed = false;


		/// <summary>
		/// Information about the device and/or version of Tobii StreamEngine.
		/// </summary>
		public string Information
		{
			get
			{
				if (!Initialize())
				{
					return null;
				}
				else
				{
					tobii_error_t result;
					tobii_device_info_t device_info;
					result = NativeMethods.tobii_get_device_info(_device, out device_info);
					// A lost connection gives a fixed text rather than null; any other error is
					// logged and gives null.
					if (result == tobii_error_t.TOBII_ERROR_CONNECTION_FAILED)
					{
						return "Tobii (Not Connected)";
					}
					else if (result != tobii_error_t.TOBII_ERROR_NO_ERROR)
					{
						Logger.Warn("tobii_get_device_info {0}", result);
						return null;
					}
					return "Tobii " + device_info.model + " " + device_info.serial_number;
				}
			}
		}

		private EyeDetectionStatus eyeDetectionStatus = EyeDetectionStatus.TwoEyes;
		/// <summary>
		/// Status of the device when providing data.
		/// </summary>
		public EyeDetectionStatus EyeDetectionStatus
		{
			get { return eyeDetectionStatus; }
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
				// A failed Initialize forces NotAvailable. Once a device handle exists, Initialize
				// returns true at once, so the value then comes from the reader loop.
				if (!Initialize())
				{
					DeviceStatus = DeviceStatus.NotAvailable;
				}
				return deviceStatus;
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
				// A new thread starts only when none is running, so repeated Connect calls share
				// one reader.
				if (_readEngineCallbacksThread?.IsAlive != true)
				{
					// A background thread does not keep the process alive on exit.
					_readEngineCallbacksThread = new Thread(ReadEngineCallbacks) { IsBackground = true, Name = "TobiiStreamEngineReader" };
					_readEngineCallbacksThread.Start();
				}
				return true;
			}
		}

		private bool Initialize()
		{
			// Checked before taking the lock, so a disposed instance never recreates handles.
			if (_disposed) return false;
			lock (_lockObject)
			{
				// A created device ends the search. Until then, each call resumes from the first
				// handle still missing.
				if (_device != IntPtr.Zero)
				{
					return true;
				}
				if (_api == IntPtr.Zero)
				{
					try
					{
						tobii_error_t result = NativeMethods.tobii_api_create(out _api, null);
						if (result != tobii_error_t.TOBII_ERROR_NO_ERROR)
						{
							Logger.Warn("tobii_api_create {0}", result);
							return false;
						}
					}
					catch (DllNotFoundException)
					{
						Logger.Trace("Tobii GazeSDK Not Installed");
						return false;
					}
				}
				if (_engine == IntPtr.Zero)
				{
					// 1, Obtain engine/ find Tobii Devices via the network.
					// Internet: https://developer.tobii.com/product-integration/stream-engine/getting-started/obtaining-an-engine/#about-tobii-engine-urls
					tobii_error_t result = NativeMethods.tobii_engine_create(_api, out _engine);
					// NOT_AVAILABLE leaves _engine at Zero, which routes the code to local
					// discovery below. Other errors abort.
					if (result == tobii_error_t.TOBII_ERROR_NOT_AVAILABLE)
					{
						Logger.Trace("Tobii Engine Not Available");
						// Still can try local API instead.
					}
					else if (result != tobii_error_t.TOBII_ERROR_NO_ERROR)
					{
						Logger.Warn("tobii_engine_create {0}", result);
						return false;
					}
				}
				if (_engine != IntPtr.Zero)
				{
					// 2, Enumerate list of devices.
					tobii_error_t result;
					System.Collections.Generic.List<tobii_enumerated_device_t> enumarated_devices;
					result = NativeMethods.tobii_enumerate_devices(_engine, out enumarated_devices);
					if (result != tobii_error_t.TOBII_ERROR_NO_ERROR)
					{
						Logger.Warn("tobii_enumerate_devices {0}", result);
						return false;
					}
					// With no devices the call fails, and the next call enumerates again.
					if (enumarated_devices.Count == 0)
					{
						Logger.Trace("Tobii Device Not Available");
						return false;
					}
					// 3, Connect to the first device in the list.
					result = NativeMethods.tobii_device_create(_api, enumarated_devices[0].url, out _device);
					if (result != tobii_error_t.TOBII_ERROR_NO_ERROR)
					{
						Logger.Warn("tobii_device_create {0}", result);
						return false;
					}
				}
				// This branch and the one above are exclusive: it runs only when no engine exists.
				if (_engine == IntPtr.Zero) // Backup (Tobii Streamer)
				{
					// 1+2, Local Device Discovery.
					// https://developer.tobii.com/consumer-eye-trackers/gaze-sdk/getting-started/local-development/#about-local-discovery
					tobii_error_t result;
					System.Collections.Generic.List<string> device_urls;
					result = NativeMethods.tobii_enumerate_local_device_urls(_api, out device_urls);
					if (result != tobii_error_t.TOBII_ERROR_NO_ERROR)
					{
						Logger.Warn("tobii_enumerate_local_device_urls {0}", result);
						return false;
					}
					if (device_urls.Count == 0)
					{
						Logger.Trace("Tobii Device Not Available");
						return false;
					}
					// 3, Connect to the first device in the list.
					result = NativeMethods.tobii_device_create(_api, device_urls[0], out _device);
					if (result != tobii_error_t.TOBII_ERROR_NO_ERROR)
					{
						Logger.Warn("tobii_device_create {0}", result);
						return false;
					}
				}
				// Only the initial NotAvailable moves to Initializing; the reader loop later sets
				// Tracking.
				if (deviceStatus == DeviceStatus.NotAvailable)
				{
					DeviceStatus = DeviceStatus.Initializing;
				}
				return true;
			}
		}

		/// <summary>
		/// Lets the catch of AccessViolationException below receive that exception from native
		/// calls, which the runtime would otherwise not let managed code catch.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		private void ReadEngineCallbacks()
		{
			DeviceListChangeCallback = new tobii_device_list_change_callback_t(DeviceListChange_Callback);
			DeviceNotificationCallback = new tobii_notifications_callback_t(DeviceNotification_Callback);
			GazePointCallback = new tobii_gaze_point_callback_t(GazePoint_Callback);
			UserPresenceCallback = new tobii_user_presence_callback_t(UserPresence_Callback);
			// 4, Subscribe to callbacks.
			tobii_error_t result;
			// Device-list changes are tracked only through an engine. A subscription failure is
			// reported through GazeError, but the loop still starts.
			if (_engine != IntPtr.Zero)
			{
				result = NativeMethods.tobii_device_list_change_subscribe(_engine, DeviceListChangeCallback);
				if (result != tobii_error_t.TOBII_ERROR_NO_ERROR)
				{
					GazeError?.Invoke(this, new ReadDataEventArgs("tobii_device_list_change_subscribe " + result));
				}
			}
			result = NativeMethods.tobii_notifications_subscribe(_device, DeviceNotificationCallback);
			if (result != tobii_error_t.TOBII_ERROR_NO_ERROR)
			{
				GazeError?.Invoke(this, new ReadDataEventArgs("tobii_notifications_subscribe " + result));
			}
			result = NativeMethods.tobii_gaze_point_subscribe(_device, GazePointCallback);
			if (result != tobii_error_t.TOBII_ERROR_NO_ERROR)
			{
				GazeError?.Invoke(this, new ReadDataEventArgs("tobii_gaze_point_subscribe " + result));
			}
			result = NativeMethods.tobii_user_presence_subscribe(_device, UserPresenceCallback);
			if (result != tobii_error_t.TOBII_ERROR_NO_ERROR)
			{
				GazeError?.Invoke(this, new ReadDataEventArgs("tobii_user_presence_subscribe " + result));
			}

			// 5, Wait for callbacks.
			var devices = new IntPtr[] { this._device };
			while (!_disposed)
			{
				try
				{
					if (_engine != IntPtr.Zero)
					{
						// With an engine, this waits for pending data before the device's
						// callbacks are processed.
						result = NativeMethods.tobii_wait_for_callbacks(_engine, devices);
						if (result != tobii_error_t.TOBII_ERROR_NO_ERROR && !_disposed)
						{
							GazeError?.Invoke(this, new ReadDataEventArgs("tobii_wait_for_callbacks " + result));
						}
					}
					// Processing invokes the subscribed callbacks on this thread.
					result = NativeMethods.tobii_device_process_callbacks(_device);
					// A lost connection triggers one reconnect attempt per pass. If reconnect
					// fails, its own error code decides the branch below.
					if (result == tobii_error_t.TOBII_ERROR_CONNECTION_FAILED && !_disposed)
					{
						// Auto-reconnect on connection loss.
						result = NativeMethods.tobii_device_reconnect(_device);
						if (result == tobii_error_t.TOBII_ERROR_NO_ERROR)
						{
							result = tobii_error_t.TOBII_ERROR_NO_ERROR;
						}
					}
					// Errors that come while Dispose is running are not reported.
					if (result != tobii_error_t.TOBII_ERROR_NO_ERROR && !_disposed)
					{
						// A lost connection sets NoEyes and DeviceNotConnected and raises
						// NotFound. It then sleeps before the next try, so retries are spaced
						// rather than continuous.
						if (result == tobii_error_t.TOBII_ERROR_CONNECTION_FAILED)
						{
							EyeDetectionStatus = EyeDetectionStatus.NoEyes;
							DeviceStatus = DeviceStatus.DeviceNotConnected;
							Logger.Debug("tobii_device_process_callbacks {0}, retry in {1} ms", result, Constants.NotConnectedRetryMilliseconds);
							GazeError?.Invoke(this, new NotFoundEventArgs("tobii_device_process_callbacks " + result));
							Thread.Sleep(Constants.NotConnectedRetryMilliseconds);
						}
						else
						{
							GazeError?.Invoke(this, new ReadDataEventArgs("tobii_device_process_callbacks " + result));
						}
					}
					else
					{
						// Set on every successful pass; the setter logs only when the status
						// changes.
						DeviceStatus = DeviceStatus.Tracking;
					}
				}
				catch (AccessViolationException)
				{
					// The loop keeps running after an access violation and logs it unless the
					// instance is being disposed.
					if (!_disposed)
					{
						Logger.Warn("Access Violation polling Tobii Stream Engine");
					}
				}
			}
		}

		/// <summary>
		/// Device-list changes do not alter any state here.
		/// </summary>
		private void DeviceListChange_Callback(string url, tobii_device_list_change_type_t type, tobii_device_readiness_t readiness, long timestamp_us)
		{
		}

		/// <summary>
		/// Notifications are received but not acted on.
		/// </summary>
		private void DeviceNotification_Callback(ref tobii_notification_t notification)
		{
		}

		/// <summary>
		/// Valid points take the device time in milliseconds: 1,500,000 µs becomes 1500. Invalid
		/// points skip the filter and carry NaN, NoEyes and Constants.CurrentTimeStamp().
		/// </summary>
		private void GazePoint_Callback(ref tobii_gaze_point_t gazePoint)
		{
			// Check that the data is valid before using it
			if (gazePoint.validity == tobii_validity_t.TOBII_VALIDITY_VALID)
			{
				EyeDetectionStatus = EyeDetectionStatus.TwoEyes;
				GazeEventArgs ge = _filter.Update(new GazeEventArgs(gazePoint.position.x, gazePoint.position.y, gazePoint.timestamp_us / 1000, true, eyeDetectionStatus));
				GazePoint?.Invoke(this, ge);
			}
			else
			{
				EyeDetectionStatus = EyeDetectionStatus.NoEyes;
				GazePoint?.Invoke(this, new GazeEventArgs(double.NaN, double.NaN, Constants.CurrentTimeStamp(), false, eyeDetectionStatus));
			}
		}

		/// <summary>
		/// Presence sets TwoEyes or NoEyes, and the next gaze point overwrites it again from that
		/// point's validity.
		/// </summary>
		private void UserPresence_Callback(tobii_user_presence_status_t status, long timestamp_us)
		{
			if (status == tobii_user_presence_status_t.TOBII_USER_PRESENCE_STATUS_PRESENT) EyeDetectionStatus = EyeDetectionStatus.TwoEyes;
			else EyeDetectionStatus = EyeDetectionStatus.NoEyes;
		}

		/// <summary>
		/// Dispose of resources.
		/// </summary>
		public void Dispose()
		{
			// Setting the flag first lets the reader loop exit after its current pass and silences
			// its error reports.
			_disposed = true;
			EyeDetectionStatus = EyeDetectionStatus.NoEyes;
			DeviceStatus = DeviceStatus.NotAvailable;
			tobii_error_t result;
			if (_engine != IntPtr.Zero)
			{
				result = NativeMethods.tobii_device_list_change_unsubscribe(_engine);
				// NOT_SUBSCRIBED is expected when subscription never happened and is not logged.
				if (result != tobii_error_t.TOBII_ERROR_NO_ERROR && result != tobii_error_t.TOBII_ERROR_NOT_SUBSCRIBED) Logger.Info("tobii_device_list_change_unsubscribe {0}", result);
			}
			if (_device != IntPtr.Zero)
			{
				result = NativeMethods.tobii_notifications_unsubscribe(_device);
				if (result != tobii_error_t.TOBII_ERROR_NO_ERROR && result != tobii_error_t.TOBII_ERROR_NOT_SUBSCRIBED) Logger.Info("tobii_notifications_unsubscribe {0}", result);
				result = NativeMethods.tobii_gaze_point_unsubscribe(_device);
				if (result != tobii_error_t.TOBII_ERROR_NO_ERROR && result != tobii_error_t.TOBII_ERROR_NOT_SUBSCRIBED) Logger.Info("tobii_gaze_point_unsubscribe {0}", result);
				result = NativeMethods.tobii_user_presence_unsubscribe(_device);
				if (result != tobii_error_t.TOBII_ERROR_NO_ERROR && result != tobii_error_t.TOBII_ERROR_NOT_SUBSCRIBED) Logger.Info("tobii_user_presence_unsubscribe {0}", result);
			}

			if (_readEngineCallbacksThread?.IsAlive ?? false)
			{
				// Joining before the destroy calls below keeps the reader thread from using the
				// device or engine handle after it is freed.
				_readEngineCallbacksThread.Join();
				_readEngineCallbacksThread = null;
			}

			// Handles are destroyed in reverse order of creation: device, then engine, then api.
			if (_device != IntPtr.Zero)
			{
				result = NativeMethods.tobii_device_destroy(_device);
				if (result != tobii_error_t.TOBII_ERROR_NO_ERROR) Logger.Info("tobii_device_destroy {0}", result);
				_device = IntPtr.Zero;
			}
			if (_engine != IntPtr.Zero)
			{
				result = NativeMethods.tobii_engine_destroy(_engine);
				if (result != tobii_error_t.TOBII_ERROR_NO_ERROR) Logger.Info("tobii_engine_destroy {0}", result);
				_engine = IntPtr.Zero;
			}
			if (_api != IntPtr.Zero)
			{
				result = NativeMethods.tobii_api_destroy(_api);
				if (result != tobii_error_t.TOBII_ERROR_NO_ERROR) Logger.Info("tobii_api_destroy {0}", result);
				_api = IntPtr.Zero;
			}
		}
	}
}
