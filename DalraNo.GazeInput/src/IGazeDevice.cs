using System;
using System.Threading.Tasks;
using System.Windows;

namespace DalraNo.GazeInput
{
    /// <summary>
    /// Each adapter sets only the subset of these states that it can detect.
    /// </summary>
    public enum DeviceStatus
    {
        /// <summary>
        /// The client is not communicating with the SDK and will not until it is initialized.
        /// </summary>
        NotAvailable,
        /// <summary>
        /// The SDK is being initialized.
        /// </summary>
        Initializing,
        /// <summary>
        /// The SDK has been initialized with an invalid configuration.
        /// </summary>
        InvalidConfiguration,
        /// <summary>
        /// The device is not connected.
        /// </summary>
        DeviceNotConnected,
        /// <summary>
        /// The SDK is properly configured and actively tracking the device.
        /// </summary>
        Tracking,
        /// <summary>
        /// The SDK is configured and waiting for tracking to resume after being paused.
        /// </summary>
        TrackingPaused,
        /// <summary>
        /// The device is connected and the SDK is currently updating its configuration.
        /// </summary>
        Configuring,
        /// <summary>
        /// The SDK is running but in an error state we do not have a more specific
        /// message for. Please file a bug for this currently if you occur it.
        /// </summary>
        UnknownError,
        /// <summary>
        /// Cannot connect to the runtime.
        /// </summary>
        ConnectionError,
        /// <summary>
        /// The SDK cannot process tracking data because of a problem, such as inability to distinguish pupil from other features.
        /// </summary>
        TrackingUnavailable,
        /// <summary>
        /// License not found, is expired or is invalid.
        /// </summary>
        InvalidLicense,
        /// <summary>
        /// The device is connected and the SDK has not been calibrated for this person.
        /// </summary>
        NotCalibrated,
        /// <summary>
        /// The SDK equires an update to be able to track this device.
        /// </summary>
        NeedsUpdate
    };


    /// <summary>
    /// A NoEyes sample is sent by the adapters with NaN coordinates.
    /// </summary>
    public enum EyeDetectionStatus
    {
        NoEyes,
        TwoEyes,
        OneEye
    };

    /// <summary>
    /// The GazePoint and GazeError events may be raised on a reader or callback thread rather than
    /// the UI thread.
    /// </summary>
    public interface IGazeDevice : IDisposable
    {
        event EventHandler<GazeEventArgs> GazePoint;
        event EventHandler<MessageEventArgs> GazeError;

        bool Connect();

        /// <summary>
        /// Performs calibration
        /// </summary>
        /// <returns>Whether the calibration had been performed</returns>
        /// <remarks>
        /// Designed only for Tobii and in an unknown future it may differ for other devices
        /// </remarks>
        Task<bool> Calibrate(Window parentWindow);
        /// <summary>
        /// Returns the name, serial number, driver version etc.
        /// </summary>
        string Information { get; }
        /// <summary>
        /// Returns the eye detection status: no eyes, one or two eyes
        /// </summary>
        EyeDetectionStatus EyeDetectionStatus { get; }
        /// <summary>
        /// Returns the device status: whether it tracks or not, its state
        /// </summary>
        DeviceStatus DeviceStatus { get; }
    }
}
