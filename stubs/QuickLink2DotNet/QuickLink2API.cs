// Stand-in for the QuickLink2DotNet library, the .NET binding of EyeTech's QuickLink2 tracker
// API, which no registry serves. Only the members this project calls. This machine has no
// EyeTech tracker, so it enumerates no device: calls about a device or calibration answer
// InvalidDeviceId or InvalidCalibrationId.
using System.Text;

namespace QuickLink2DotNet
{
    public enum QLError
    {
        Success,
        InvalidDeviceId,
        InvalidSettingsId,
        InvalidCalibrationId,
        BufferTooSmall,
    }

    public enum QLDeviceStatus
    {
        QL_DEVICE_STATUS_UNKNOWN,
        QL_DEVICE_STATUS_STOPPED,
        QL_DEVICE_STATUS_INITIALIZED,
        QL_DEVICE_STATUS_TRACKING,
        QL_DEVICE_STATUS_TRACKING_LOST,
        QL_DEVICE_STATUS_TRACKING_PAUSED,
    }

    public enum QLCalibrationType
    {
        QL_CALIBRATION_TYPE_5,
        QL_CALIBRATION_TYPE_9,
        QL_CALIBRATION_TYPE_16,
    }

    public struct QLDeviceInfo
    {
        public string modelName;
        public string serialNumber;
    }

    public struct QLGazePoint
    {
        public bool Valid;
        public float x;
        public float y;
    }

    public struct QLEyeData
    {
        public bool Found;
    }

    public struct QLFrameData
    {
        public QLGazePoint WeightedGazePoint;
        public QLEyeData LeftEye;
        public QLEyeData RightEye;
    }

    public struct QLCalibrationTarget
    {
        public int targetId;
        public float x;
        public float y;
    }

    /// <summary>
    /// The calls as the library's newer releases shape them (info and status by ref).
    /// </summary>
    public static class QuickLink2API_2020_1_2_0
    {
        public static QLError QLAPI_GetVersion(int bufferSize, StringBuilder buffer) => QuickLink2API.QLAPI_GetVersion(bufferSize, buffer);
        public static QLError QLDevice_Enumerate(ref int numDevices, int[] deviceBuffer) => QuickLink2API.QLDevice_Enumerate(ref numDevices, deviceBuffer);
        public static QLError QLDevice_GetInfo(int deviceId, ref QLDeviceInfo info) => QuickLink2API.QLDevice_GetInfo(deviceId, out info);
        public static QLError QLDevice_GetStatus(int deviceId, ref QLDeviceStatus status) => QuickLink2API.QLDevice_GetStatus(deviceId, out status);
        public static QLError QLDevice_Start(int deviceId) => QuickLink2API.QLDevice_Start(deviceId);
        public static QLError QLDevice_GetFrame(int deviceId, int waitTime, ref QLFrameData frame) => QuickLink2API.QLDevice_GetFrame(deviceId, waitTime, ref frame);
        public static QLError QLDevice_Stop_All() => QuickLink2API.QLDevice_Stop_All();
        public static QLError QLSettings_Create(int sourceId, ref int settingsId) => QuickLink2API.QLSettings_Create(sourceId, out settingsId);
        public static QLError QLDevice_ApplyCalibration(int deviceId, int calibrationId) => QuickLink2API.QLDevice_ApplyCalibration(deviceId, calibrationId);
        public static QLError QLCalibration_Create(int sourceId, out int calibrationId) => QuickLink2API.QLCalibration_Create(sourceId, out calibrationId);
        public static QLError QLCalibration_Initialize(int deviceId, int calibrationId, QLCalibrationType type) => QuickLink2API.QLCalibration_Initialize(deviceId, calibrationId, type);
        public static QLError QLCalibration_GetTargets(int calibrationId, ref int numTargets, QLCalibrationTarget[] targets) => QuickLink2API.QLCalibration_GetTargets(calibrationId, ref numTargets, targets);
        public static QLError QLCalibration_Calibrate(int calibrationId, int targetId, int duration, bool block) => QuickLink2API.QLCalibration_Calibrate(calibrationId, targetId, duration, block);
        public static QLError QLCalibration_Cancel(int calibrationId) => QuickLink2API.QLCalibration_Cancel(calibrationId);
        public static QLError QLCalibration_Finalize(int calibrationId) => QuickLink2API.QLCalibration_Finalize(calibrationId);
    }

    public static class QuickLink2API
    {
        private const string Version = "QuickLink2 stand-in";
        private static int _lastSettingsId;

        public static QLError QLAPI_GetVersion(int bufferSize, StringBuilder buffer)
        {
            if (bufferSize <= Version.Length) return QLError.BufferTooSmall;
            buffer.Clear().Append(Version);
            return QLError.Success;
        }

        public static QLError QLDevice_Enumerate(ref int numDevices, int[] deviceBuffer)
        {
            numDevices = 0;
            return QLError.Success;
        }

        public static QLError QLDevice_GetInfo(int deviceId, out QLDeviceInfo info)
        {
            info = default;
            return QLError.InvalidDeviceId;
        }

        public static QLError QLDevice_GetStatus(int deviceId, out QLDeviceStatus status)
        {
            status = QLDeviceStatus.QL_DEVICE_STATUS_UNKNOWN;
            return QLError.InvalidDeviceId;
        }

        public static QLError QLDevice_Start(int deviceId) => QLError.InvalidDeviceId;

        public static QLError QLDevice_GetFrame(int deviceId, int waitTime, ref QLFrameData frame) => QLError.InvalidDeviceId;

        public static QLError QLDevice_Stop_All() => QLError.Success;

        public static QLError QLDevice_ApplyCalibration(int deviceId, int calibrationId) => QLError.InvalidDeviceId;

        public static QLError QLSettings_Create(int sourceId, out int settingsId)
        {
            settingsId = System.Threading.Interlocked.Increment(ref _lastSettingsId);
            return QLError.Success;
        }

        public static QLError QLCalibration_Create(int sourceId, out int calibrationId)
        {
            calibrationId = 0;
            return QLError.InvalidCalibrationId;
        }

        public static QLError QLCalibration_Initialize(int deviceId, int calibrationId, QLCalibrationType type) => QLError.InvalidDeviceId;

        public static QLError QLCalibration_GetTargets(int calibrationId, ref int numTargets, QLCalibrationTarget[] targets)
        {
            numTargets = 0;
            return QLError.InvalidCalibrationId;
        }

        public static QLError QLCalibration_Calibrate(int calibrationId, int targetId, int duration, bool block) => QLError.InvalidCalibrationId;

        public static QLError QLCalibration_Cancel(int calibrationId) => QLError.InvalidCalibrationId;

        public static QLError QLCalibration_Finalize(int calibrationId) => QLError.InvalidCalibrationId;
    }
}
