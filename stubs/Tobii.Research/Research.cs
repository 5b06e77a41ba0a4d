// Stand-in for Tobii.Research, the Tobii Pro SDK for .NET, which no registry serves. Only the
// members this project calls. No Tobii Pro tracker is on this machine's network, so
// FindAllEyeTrackers finds none and nothing here ever produces gaze.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Tobii.Research
{
    public enum Validity { Invalid, Valid }

    public enum CalibrationStatus { Failure, Success, SuccessLeftEye, SuccessRightEye }

    public struct NormalizedPoint2D
    {
        public NormalizedPoint2D(float x, float y) { X = x; Y = y; }
        public float X { get; }
        public float Y { get; }
    }

    public class PupilData
    {
        public Validity Validity { get; set; }
    }

    public class GazePoint
    {
        public Validity Validity { get; set; }
        public NormalizedPoint2D PositionOnDisplayArea { get; set; }
    }

    public class EyeData
    {
        public PupilData Pupil { get; set; } = new PupilData();
        public GazePoint GazePoint { get; set; } = new GazePoint();
    }

    public class GazeDataEventArgs : EventArgs
    {
        public EyeData LeftEye { get; set; } = new EyeData();
        public EyeData RightEye { get; set; } = new EyeData();
        public long DeviceTimeStamp { get; set; }
    }

    public interface IEyeTracker : IDisposable
    {
        string RuntimeVersion { get; }
        string FirmwareVersion { get; }
        event EventHandler<GazeDataEventArgs> GazeDataReceived;
    }

    public class EyeTrackerCollection : List<IEyeTracker> { }

    public static class EyeTrackingOperations
    {
        public static EyeTrackerCollection FindAllEyeTrackers() => new EyeTrackerCollection();
    }

    public class CalibrationResult
    {
        public CalibrationResult(CalibrationStatus status) { Status = status; }
        public CalibrationStatus Status { get; }
    }

    /// <summary>
    /// Calibration of a tracker; only a tracker found by EyeTrackingOperations can be calibrated,
    /// and none is found here.
    /// </summary>
    public class ScreenBasedCalibration
    {
        private readonly IEyeTracker _tracker;
        private readonly List<NormalizedPoint2D> _points = new List<NormalizedPoint2D>();
        private bool _inCalibrationMode;

        public ScreenBasedCalibration(IEyeTracker tracker) { _tracker = tracker ?? throw new ArgumentNullException(nameof(tracker)); }

        public Task EnterCalibrationModeAsync()
        {
            _inCalibrationMode = true;
            return Task.CompletedTask;
        }

        public Task LeaveCalibrationModeAsync()
        {
            _inCalibrationMode = false;
            return Task.CompletedTask;
        }

        public Task<CalibrationStatus> CollectDataAsync(NormalizedPoint2D point)
        {
            if (!_inCalibrationMode) return Task.FromResult(CalibrationStatus.Failure);
            _points.Add(point);
            return Task.FromResult(CalibrationStatus.Success);
        }

        /// <summary>
        /// Succeeds whenever calibration mode is on and a point was collected, and computes or
        /// applies nothing; the real SDK computes a calibration from gaze data gathered at each
        /// point, which CollectDataAsync here never gathers.
        /// </summary>
        public Task<CalibrationResult> ComputeAndApplyAsync()
            => Task.FromResult(new CalibrationResult(_inCalibrationMode && _points.Count > 0 ? CalibrationStatus.Success : CalibrationStatus.Failure));
    }
}
