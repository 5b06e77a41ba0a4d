/*
 * Enumerations with explicit integer values, each set numbered from zero, for calibration
 * outcomes, eye-control choice, positioning LED behaviour and start results.
 */
namespace DalraNo.GazeInput.Irisbond.Enums
{
    public enum CALIBRATION_STATUS
    {
        CALIBRATION_TIMEOUT = 0,
        CALIBRATION_ENDED_ALT_F4 = 1,
        CALIBRATION_ENDED_ESCAPE = 2,
        CALIBRATION_FINISHED = 3,
        CALIBRATION_CANCELLED = 4,
        CALIBRATION_FAILED_NO_CAMERA = 5,
    }

    public enum CONTROLLING_EYE
    {
        CONTROL_LEFT = 0,
        CONTROL_RIGHT = 1,
        CONTROL_ANY = 2,
        CONTROL_BOTH_ALWAYS = 3,
    }

    public enum POSITIONING_LED_BEHAVIOUR
    {
        ALWAYS_OFF = 0,
        ALWAYS_ON = 1,
        TURN_ON_WHEN_DETECTION = 2,
    }

    public enum START_STATUS
    {
        /// <summary>
        /// START_OK is zero; each other value names a reason that starting did not succeed.
        /// </summary>
        START_OK = 0,
        NO_CAMERA = 1,
        CAMERA_IN_USE = 2,
        CAMERA_ERROR = 3,
        QT_GUI_ERROR = 4,
        INVALID_LICENSE = 5,
        INVALID_LICENSE_NO_INTERNET = 6,
        HIRU_NEEDS_UPDATE = 7,
    }
}
