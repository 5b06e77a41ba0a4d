using System;
using System.IO;

namespace DalraNo.Integration
{
    /// <summary>
    /// A Hiru calibration that another program saved as a file for this user.
    /// </summary>
    internal static class SavedCalibration
    {
        internal static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        internal static DateTime? Date(string path) => File.Exists(path) ? File.GetLastWriteTime(path) : (DateTime?)null;

        internal static string Text(string path) => File.Exists(path) ? File.ReadAllText(path) : null;
    }

    /// <summary>
    /// The Hiru calibration saved by Grid 3.
    /// </summary>
    public static class Grid3
    {
        internal static string File => Path.Combine(SavedCalibration.AppData, "Smartbox", "Grid 3", "Irisbond", "HiruCalibration.txt");
        public static DateTime? HiruCalibrationDate => SavedCalibration.Date(File);
        public static string HiruCalibrationString => SavedCalibration.Text(File);
    }

    /// <summary>
    /// The Hiru calibration saved by Mind Express.
    /// </summary>
    public static class MindExpress
    {
        internal static string File => Path.Combine(SavedCalibration.AppData, "Jabbla", "Mind Express", "Irisbond", "HiruCalibration.txt");
        public static DateTime? HiruCalibrationDate => SavedCalibration.Date(File);
        public static string HiruCalibrationString => SavedCalibration.Text(File);
    }

    /// <summary>
    /// The Hiru calibration saved by EasyClick.
    /// </summary>
    public static class EasyClick
    {
        internal static string File => Path.Combine(SavedCalibration.AppData, "Irisbond", "EasyClick", "HiruCalibration.txt");
        public static DateTime? HiruCalibrationDate => SavedCalibration.Date(File);
        public static string HiruCalibrationString => SavedCalibration.Text(File);
    }
}
