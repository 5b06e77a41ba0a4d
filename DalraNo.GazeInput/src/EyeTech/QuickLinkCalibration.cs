/*
 * Runs a QuickLink2 calibration: creates one, initializes it for the device as the nine-point
 * type, fetches the library's targets, shows them in turn and has the library calibrate each on a
 * worker thread. Every call goes to QuickLink2API or QuickLink2API_2020_1_2_0, chosen per call by
 * api2020. A failed target cancels the calibration; otherwise it is finalized, then applied, and
 * any library error is logged and gives false.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using QuickLink2DotNet;

namespace DalraNo.GazeInput.EyeTech
{
    /// <summary>
    /// Calibrates a QuickLink2 device at the targets the library gives, and applies the result;
    /// through the 2020 API for a device opened with it.
    /// </summary>
    internal static class QuickLinkCalibration
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public static async Task<bool> Run(int deviceId, Window parentWindow, bool api2020 = false)
        {
            // A zero id is treated as no opened device, so nothing is created.
            if (deviceId == 0)
                return false;
            QLError error;
            // The || short-circuits, so Initialize runs only after Create succeeded, and error
            // holds the code of whichever call failed.
            if ((error = api2020 ? QuickLink2API_2020_1_2_0.QLCalibration_Create(0, out var calibrationId) : QuickLink2API.QLCalibration_Create(0, out calibrationId)) != QLError.Success
                || (error = api2020 ? QuickLink2API_2020_1_2_0.QLCalibration_Initialize(deviceId, calibrationId, QLCalibrationType.QL_CALIBRATION_TYPE_9)
                    : QuickLink2API.QLCalibration_Initialize(deviceId, calibrationId, QLCalibrationType.QL_CALIBRATION_TYPE_9)) != QLError.Success)
            {
                Logger.Warn($"QLCalibration setup {error}");
                return false;
            }
            // Sixteen is the array's capacity, passed by ref; the library writes back how many
            // targets it filled, and only that many become points.
            var count = 16;
            var targets = new QLCalibrationTarget[count];
            if ((error = api2020 ? QuickLink2API_2020_1_2_0.QLCalibration_GetTargets(calibrationId, ref count, targets)
                : QuickLink2API.QLCalibration_GetTargets(calibrationId, ref count, targets)) != QLError.Success)
            {
                Logger.Warn($"QLCalibration_GetTargets {error}");
                return false;
            }
            // Targets come as percentages of the screen.
            var points = targets.Take(count).Select(t => new Point(t.x / 100, t.y / 100)).ToList();
            // points keeps the order of targets, so the index Show passes picks targets[i] for the
            // same spot.
            var collected = await CalibrationTargets.Show(parentWindow, points, (i, p) => Task.Run(() =>
                (api2020 ? QuickLink2API_2020_1_2_0.QLCalibration_Calibrate(calibrationId, targets[i].targetId, 1500, true)
                    : QuickLink2API.QLCalibration_Calibrate(calibrationId, targets[i].targetId, 1500, true)) == QLError.Success));
            if (!collected)
            {
                // The cancel's own result is not checked.
                if (api2020) QuickLink2API_2020_1_2_0.QLCalibration_Cancel(calibrationId);
                else QuickLink2API.QLCalibration_Cancel(calibrationId);
                return false;
            }
            // Apply runs only after Finalize succeeded.
            if ((error = api2020 ? QuickLink2API_2020_1_2_0.QLCalibration_Finalize(calibrationId) : QuickLink2API.QLCalibration_Finalize(calibrationId)) != QLError.Success
                || (error = api2020 ? QuickLink2API_2020_1_2_0.QLDevice_ApplyCalibration(deviceId, calibrationId)
                    : QuickLink2API.QLDevice_ApplyCalibration(deviceId, calibrationId)) != QLError.Success)
            {
                Logger.Warn($"QLCalibration apply {error}");
                return false;
            }
            return true;
        }
    }
}
