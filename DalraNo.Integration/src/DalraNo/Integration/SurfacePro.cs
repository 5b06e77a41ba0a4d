using Microsoft.Win32;

namespace DalraNo.Integration
{
    public static class SurfacePro
    {
        /// <summary>
        /// On a Surface Pro 9 leaving settings restarts the program.
        /// </summary>
        public static bool RestartOverride =>
            Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName", null) as string == "Surface Pro 9";
    }
}
