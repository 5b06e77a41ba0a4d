/*
 * Three contrast levels; Low has value zero, so it is the default.
 */
namespace DalraNo.AbilityDrive.Enums
{
    internal enum DriveButtonContrast
    {
        Low,
        Medium,
        High
    }
}
