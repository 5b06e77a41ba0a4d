/*
 * Four layout choices with implicit values 0–3; TopForward9 is the default.
 */
namespace DalraNo.AbilityDrive.Enums
{
    internal enum DriveLayout
    {
        TopForward9,
        Low6,
        TopStop9,
        Peds3
    }
}
