// Stand-in for the Tobii EyeX client and framework libraries (Tobii.EyeX.Client,
// Tobii.EyeX.Framework and EyeXFramework), which no registry serves. Only the members this
// project calls. No EyeX engine runs on this machine: the host starts, but the engine reports
// itself not running and never reaches a tracking state, so no gaze arrives.
using System;
using System.Threading.Tasks;

namespace Tobii.EyeX.Client
{
    public enum EyeXAvailability { NotAvailable, NotRunning, Running }
}

namespace Tobii.EyeX.Framework
{
    public enum EyeTrackingDeviceStatus
    {
        Initializing, NotAvailable, InvalidConfiguration, DeviceNotConnected, Tracking, TrackingPaused, Configuring, UnknownError, ConnectionError
    }

    public enum UserPresence { Unknown, Present, NotPresent }

    public enum GazePointDataMode { Unfiltered, LightlyFiltered }

    /// <summary>
    /// A state of the engine; IsValid is false while the engine has not reported it.
    /// </summary>
    public class EngineStateValue<T> : EventArgs
    {
        public EngineStateValue(T value, bool isValid) { Value = value; IsValid = isValid; }
        public T Value { get; }
        public bool IsValid { get; }
    }
}

namespace EyeXFramework
{
    using Tobii.EyeX.Client;
    using Tobii.EyeX.Framework;

    public class GazePointEventArgs : EventArgs
    {
        public GazePointEventArgs(double x, double y, double timestamp) { X = x; Y = y; Timestamp = timestamp; }
        public double X { get; }
        public double Y { get; }
        public double Timestamp { get; }
    }

    public class GazePointDataStream : IDisposable
    {
        internal GazePointDataStream(GazePointDataMode mode) { Mode = mode; }
        public GazePointDataMode Mode { get; }
        public event EventHandler<GazePointEventArgs> Next;
        public void Dispose() => Next = null;
    }

    public class EyeXHost : IDisposable
    {
        /// <summary>No engine is installed here.</summary>
        public static EyeXAvailability EyeXAvailability => EyeXAvailability.NotRunning;

        public bool IsStarted { get; private set; }

        public EngineStateValue<UserPresence> UserPresence { get; } = new EngineStateValue<UserPresence>(Tobii.EyeX.Framework.UserPresence.Unknown, false);

        public EngineStateValue<EyeTrackingDeviceStatus> EyeTrackingDeviceStatus { get; private set; }
            = new EngineStateValue<EyeTrackingDeviceStatus>(Tobii.EyeX.Framework.EyeTrackingDeviceStatus.NotAvailable, false);

        public event EventHandler<EngineStateValue<EyeTrackingDeviceStatus>> EyeTrackingDeviceStatusChanged;

        public void Start() => IsStarted = true;

        public Task<Version> GetEngineVersion() => Task.FromResult<Version>(null);

        public GazePointDataStream CreateGazePointDataStream(GazePointDataMode mode) => new GazePointDataStream(mode);

        /// <summary>
        /// Without an engine no recalibration runs; the device stays where it was.
        /// </summary>
        public void LaunchRecalibration()
        {
            EyeTrackingDeviceStatusChanged?.Invoke(this, EyeTrackingDeviceStatus);
        }

        public void Dispose() => IsStarted = false;
    }
}
