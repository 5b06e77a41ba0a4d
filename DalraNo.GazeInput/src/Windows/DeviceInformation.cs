using Microsoft.Win32;

namespace DalraNo.GazeInput.Windows
{
    public static class DeviceInformation
    {
        /// <summary>
        /// The computer's model as its firmware reports it to Windows; null where unknown.
        /// </summary>
        public static string DeviceModel =>
            Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName", null) as string;
    }
}
