using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using QuickLink2DotNet;

namespace DalraNo.GazeInput.EyeTech
{
    /// <summary>
    /// Calibrates a QuickLink2 device at the targets the library gives, and applies the result.
    /// </summary>
    internal static class QuickLinkCalibration
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public static async Task<bool> Run(int deviceId, Window parentWindow)
        {
            if (deviceId == 0)
                return false;
            QLError error;
            if ((error = QuickLink2API.QLCalibration_Create(0, out var calibrationId)) != QLError.Success
                || (error = QuickLink2API.QLCalibration_Initialize(deviceId, calibrationId, QLCalibrationType.QL_CALIBRATION_TYPE_9)) != QLError.Success)
            {
                Logger.Warn($"QLCalibration setup {error}");
                return false;
            }
            var count = 16;
            var targets = new QLCalibrationTarget[count];
            if ((error = QuickLink2API.QLCalibration_GetTargets(calibrationId, ref count, targets)) != QLError.Success)
            {
                Logger.Warn($"QLCalibration_GetTargets {error}");
                return false;
            }
            // Targets come as percentages of the screen.
            var points = targets.Take(count).Select(t => new Point(t.x / 100, t.y / 100)).ToList();
            var collected = await CalibrationTargets.Show(parentWindow, points, (i, p) => Task.Run(() =>
                QuickLink2API.QLCalibration_Calibrate(calibrationId, targets[i].targetId, 1500, true) == QLError.Success));
            if (!collected)
            {
                QuickLink2API.QLCalibration_Cancel(calibrationId);
                return false;
            }
            if ((error = QuickLink2API.QLCalibration_Finalize(calibrationId)) != QLError.Success
                || (error = QuickLink2API.QLDevice_ApplyCalibration(deviceId, calibrationId)) != QLError.Success)
            {
                Logger.Warn($"QLCalibration apply {error}");
                return false;
            }
            return true;
        }
    }
}
