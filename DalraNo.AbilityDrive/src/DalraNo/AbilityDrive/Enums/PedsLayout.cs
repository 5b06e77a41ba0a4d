/*
 * Three layout choices with implicit values 0 to 2; ForwardRightLeft is default.
 */
namespace DalraNo.AbilityDrive.Enums
{
    internal enum PedsLayout
    {
        ForwardRightLeft,
        RightLeft,
        Forward
    }
}
