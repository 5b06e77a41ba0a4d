/*
 * Two activation modes; TouchOnly is zero and therefore the default value.
 */
namespace DalraNo.AbilityDrive.Enums
{
    internal enum SettingsButtonActivation
    {
        TouchOnly,
        GazeEnabled
    }
}
