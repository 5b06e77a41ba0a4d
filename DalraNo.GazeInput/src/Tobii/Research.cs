namespace DalraNo.GazeInput.Tobii
{
	using System;
	using System.Linq;
	using System.Windows;
	using global::Tobii.Research;
	using NLog;

	/// <summary>
	/// Gaze Data Provider for Tobii Eye Tracker.
	/// </summary>
	public partial class Research : IGazeDevice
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
		private IEyeTracker _eyeTracker = null;
		private readonly GainFilter _filter = new GainFilter();

		/// <summary>
		/// Information about the device and/or version.
		/// </summary>
		public string Information
		{
			get
			{
				if (!Initialize()) return null;
				return "Tobii Research " + _eyeTracker.RuntimeVersion + " " + _eyeTracker.FirmwareVersion;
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
				if (!Initialize())
				{
					return deviceStatus;
				}
				else return deviceStatus;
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
			if (!Initialize())
			{
				GazeError?.Invoke(this, new NotFoundEventArgs());
				return false;
			}
			else
			{
				// A second Connect keeps a single subscription to the tracker.
				_eyeTracker.GazeDataReceived -= _eyeTracker_GazeDataReceived;
				_eyeTracker.GazeDataReceived += _eyeTracker_GazeDataReceived;
				return true;
			}
		}

		private void _eyeTracker_GazeDataReceived(object sender, GazeDataEventArgs edea)
		{
			double x, y;
			// Both gaze points valid gives the mean of the two display-area points, for example X
			// 0.4 and 0.6 giving 0.5.
			if (edea.LeftEye.GazePoint.Validity == Validity.Valid && edea.RightEye.GazePoint.Validity == Validity.Valid)
			{
				// The field is written directly, so changes made here are not traced.
				eyeDetectionStatus = EyeDetectionStatus.TwoEyes;
				x = (edea.LeftEye.GazePoint.PositionOnDisplayArea.X + edea.RightEye.GazePoint.PositionOnDisplayArea.X) / 2;
				y = (edea.LeftEye.GazePoint.PositionOnDisplayArea.Y + edea.RightEye.GazePoint.PositionOnDisplayArea.Y) / 2;
			}
			else if (edea.LeftEye.GazePoint.Validity == Validity.Valid)
			{
				eyeDetectionStatus = EyeDetectionStatus.OneEye;
				x = edea.LeftEye.GazePoint.PositionOnDisplayArea.X;
				y = edea.LeftEye.GazePoint.PositionOnDisplayArea.Y;
			}
			else if (edea.RightEye.GazePoint.Validity == Validity.Valid)
			{
				eyeDetectionStatus = EyeDetectionStatus.OneEye;
				x = edea.RightEye.GazePoint.PositionOnDisplayArea.X;
				y = edea.RightEye.GazePoint.PositionOnDisplayArea.Y;
			}
			else
			{
				eyeDetectionStatus = EyeDetectionStatus.NoEyes;
				// With no valid eye the sample skips the filter.
				GazePoint?.Invoke(this, new GazeEventArgs(double.NaN, double.NaN, edea.DeviceTimeStamp, false, eyeDetectionStatus));
				return;
			}
			var ge = _filter.Update(new GazeEventArgs(x, y, edea.DeviceTimeStamp, false, eyeDetectionStatus));
			GazePoint?.Invoke(this, ge);
		}

		/// <summary>
		/// Dispose of resources.
		/// </summary>
		public void Dispose()
		{
			_disposed = true;
			EyeDetectionStatus = EyeDetectionStatus.NoEyes;
			DeviceStatus = DeviceStatus.NotAvailable;
			_eyeTracker?.Dispose();
			_eyeTracker = null;
			GC.SuppressFinalize(this);
		}

		private bool Initialize()
		{
			if (_disposed) return false;
			// Once found, the tracker is kept; until then each call searches again.
			if (_eyeTracker != null) return true;
			_eyeTracker = EyeTrackingOperations.FindAllEyeTrackers().FirstOrDefault();
			if (_eyeTracker == null)
			{
				DeviceStatus = DeviceStatus.NotAvailable;
				return false;
			}
			else
			{
				// Once a tracker is found the status becomes Tracking at once, since nothing else
				// in this class updates it.
				if (deviceStatus == DeviceStatus.NotAvailable)
				{
					DeviceStatus = DeviceStatus.Tracking;
				}
				return true;
			}
		}
	}
}
