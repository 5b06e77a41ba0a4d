/*
 * Deletes, for each of three earlier releases, this user's program folder and its desktop and
 * Start-menu shortcuts, and logs each item it removes.
 */
using System;
using System.IO;
using DalraNo.Telemetry;
using NLog;

namespace DalraNo.Integration
{
    /// <summary>
    /// Removes what earlier releases installed for this user: the per-user program folder
    /// "&lt;Name&gt; &lt;release&gt;" and its shortcuts on the desktop and in the Start menu. Where
    /// nothing is left, nothing is done.
    /// </summary>
    public static class OldInstallations
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void Remove2205() => Remove("2205");
        public static void Remove2206() => Remove("2206");
        public static void Remove2209() => Remove("2209");

        private static void Remove(string release)
        {
            // Example: for "2205" the folder is Programs\<Name> 2205 under local application data,
            // and each shortcut is <Name> 2205.lnk.
            var installed = $"{AppInfo.Name} {release}";
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", installed);
            var shortcuts = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), installed + ".lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), installed + ".lnk")
            };
            try
            {
                // Each item is checked for before it is deleted, so running this again finds
                // nothing to do.
                if (Directory.Exists(folder))
                {
                    // Recursive: the folder goes with all its content.
                    Directory.Delete(folder, true);
                    Logger.Info($"Removed {folder}");
                }
                foreach (var shortcut in shortcuts)
                    if (File.Exists(shortcut))
                    {
                        File.Delete(shortcut);
                        Logger.Info($"Removed {shortcut}");
                    }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // An I/O or access failure skips the rest of this release and is only logged; any
                // other exception reaches the caller.
                Logger.Warn(e, $"Unable to remove {installed}");
            }
        }
    }
}
