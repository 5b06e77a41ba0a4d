/*
 * Three delay choices whose integer values start at 2, not 0.
 */
namespace DalraNo.AbilityDrive.Enums
{
    internal enum ButtonDelay
    {
        Short = 2,
        Medium = 3,
        Long = 4
    }
}
