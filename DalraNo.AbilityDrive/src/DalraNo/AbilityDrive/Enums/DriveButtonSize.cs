/*
 * Two button sizes; Large is zero and so the default value.
 */
namespace DalraNo.AbilityDrive.Enums
{
    internal enum DriveButtonSize
    {
        Large,
        Small
    }
}
