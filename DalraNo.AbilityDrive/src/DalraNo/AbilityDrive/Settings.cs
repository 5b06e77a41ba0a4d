/*
 * Keeps the app's user settings in a JSON file in the user's Personal folder, next to a .bak copy.
 * Load reads the main file, falls back to the backup, and finally falls back to defaults. Save
 * first checks that the current file can be read before copying it to the backup. It then writes
 * the new JSON to a temporary file and swaps that file into place. Some property setters also push
 * their values into static gaze state, so assigning those properties has effects beyond this
 * object.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Text.Json;
using NLog;
using DalraNo.IDrive.Enums;
using DalraNo.Telemetry;
using DalraNo.GazePointer.Enums;
using DalraNo.GazeControls;
using DalraNo.GazeInput;
using DalraNo.AbilityDrive.Enums;

namespace DalraNo.AbilityDrive
{
    internal class Settings
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly string FileName = AppInfo.Name + ".Settings";
        private static readonly string FileNameBak = AppInfo.Name + ".Settings.bak";
        /// <summary>
        /// Both paths are rebuilt on every access and sit in Environment.SpecialFolder.Personal,
        /// the user's Documents folder on Windows.
        /// </summary>
        private static string SettingsFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), FileName);
        private static string SettingsFileBakPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), FileNameBak);
        private ButtonDelay buttonDelay = ButtonDelay.Long;
        public int CameraIndex { get; set; }
        public DriveMode DriveMode { get; set; }
        public DriveLayout DriveLayout { get; set; }
        public PedsLayout PedsLayout { get; set; }
        public bool PedsNoCamera { get; set; }
        /// <summary>
        /// Assigning this property, including during JSON deserialization, updates GazeDelay
        /// globally. The field initializer does not run the setter, so a freshly constructed
        /// instance leaves GazeDelay untouched.
        /// </summary>
        public ButtonDelay ButtonDelay
        {
            get => buttonDelay;
            set
            {
                buttonDelay = value;
                // The enum's numeric value is used directly as the click delay in seconds.
                GazeDelay.SetDelayedClickSeconds = (uint)value;
            }
        }
        public SettingsButtonActivation SettingsButtonActivation { get; set; } = SettingsButtonActivation.GazeEnabled;
        public DriveButtonSize DriveButtonSize { get; set; }
        public DriveButtonContrast DriveButtonContrast { get; set; } = DriveButtonContrast.Medium;
        public bool DebugMode { get; set; }
        public Visibility ShowMode { get; set; } = Visibility.Hidden;
        public GazeDot GazeDot { get; set; } = GazeDot.Ball;
        private double defaultFilterSaccadeDistance = 0.1;
        /// <summary>
        /// As with ButtonDelay, only assignment pushes the value to GainFilter; the initial 0.1 is
        /// not applied until a setter runs.
        /// </summary>
        public double DefaultFilterSaccadeDistance
        {
            get => defaultFilterSaccadeDistance;
            set
            {
                defaultFilterSaccadeDistance = value;
                GainFilter.DefaultSaccadeDistance = defaultFilterSaccadeDistance;
            }
        }
        private double defaultFilterGain = 0.1;
        public double DefaultFilterGain
        {
            get => defaultFilterGain;
            set
            {
                defaultFilterGain = value;
                GainFilter.DefaultGain = defaultFilterGain;
            }
        }

        internal void Save()
        {
            Logger.Debug("Save Settings");
            // LoadFile is used here only to prove the current file parses, and its result is
            // discarded, so a corrupt file is never copied over a good backup.
            if (File.Exists(SettingsFilePath))
            {
                try
                {
                    LoadFile(SettingsFilePath);
                    try
                    {
                        File.Copy(SettingsFilePath, SettingsFileBakPath, true);
                    }
                    catch (Exception e)
                    {
                        Logger.Warn(e, $"Unable to backup {FileName} to {FileNameBak} file: {e.Message}");
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn(e, $"Skipping backup, as current settings file {FileName} is not readible");
                }
            }
            // System.Text.Json writes the public properties only, so backing fields such as
            // buttonDelay are stored through their properties.
            var jsonString = JsonSerializer.Serialize(this);
            var encodedText = Encoding.UTF8.GetBytes(jsonString);
            // The new content goes to a temporary file first, so a failed write leaves the
            // existing settings file untouched.
            var tempFile = Path.GetTempFileName();
            try
            {
                // WriteThrough asks the OS to flush to disk before the file is swapped in.
                using (var fs = File.Create(tempFile, 4096, FileOptions.WriteThrough))
                {
                    fs.Write(encodedText, 0, encodedText.Length);
                }
                if (File.Exists(SettingsFilePath))
                {
                    Logger.Debug($"Settings.Save replacing {SettingsFilePath} with {tempFile}, backup path {SettingsFileBakPath}");
                    // Replace puts the temporary file in place and moves the old settings file to
                    // the backup path in one call; true ignores metadata merge errors.
                    File.Replace(tempFile, SettingsFilePath, SettingsFileBakPath, true);
                }
                else
                {
                    Logger.Debug($"Settings.Save moving {tempFile} to {SettingsFilePath}");
                    File.Move(tempFile, SettingsFilePath);
                }
            }
            catch (Exception ex)
            {
                const int HRESULT_UNABLE_TO_REMOVE_REPLACED = unchecked((int)0x80070499);
                // Only this HRESULT gets a fallback. Any other failure is logged, and the settings
                // stay unsaved.
                if (ex.HResult == HRESULT_UNABLE_TO_REMOVE_REPLACED)
                {
                    // File.Replace will sometimes fail to remove the file being replaced.
                    // Fallback to move file instead.
                    try
                    {
                        // This two-argument Move throws if the destination still exists, which the
                        // catch below logs.
                        File.Move(tempFile, SettingsFilePath);
                    }
                    catch (Exception ex2)
                    {
                        Logger.Warn(ex2, $"Backup move failed, {tempFile} to {SettingsFilePath}, {ex2.Message}");
                    }
                }
                else
                {
                    Logger.Warn(ex, $"Unable to save {FileName}");
                }
            }
        }

        /// <summary>
        /// A missing file yields defaults without throwing. Read and parse errors propagate, so
        /// callers decide whether to try the backup.
        /// </summary>
        private static Settings LoadFile(string filePath)
        {
            if (!File.Exists(filePath))
                return new Settings();
            var text = File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<Settings>(text);
        }

        /// <summary>
        /// A missing main file returns defaults directly and never consults the backup; only a read
        /// or parse failure does.
        /// </summary>
        internal static Settings Load()
        {
            try
            {
                return LoadFile(SettingsFilePath);
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"Unable to load {FileName}, trying {FileNameBak}");
                try
                {
                    var settings = LoadFile(SettingsFileBakPath);
                    try
                    {
                        // Restoring the backup over the main file means the next Load reads good
                        // data even if this copy is never saved again.
                        File.Copy(SettingsFileBakPath, SettingsFilePath, true);
                    }
                    catch (Exception e2)
                    {
                        Logger.Warn(e2, $"Unable to restore copy of {FileNameBak} file to {FileName}");
                    }
                    return settings;
                }
                catch (Exception e2)
                {
                    Logger.Warn(e2, $"Unable to load {FileName} or {FileNameBak}, resetting to defaults");
                    // Reached only when both files exist but neither can be loaded.
                    return new Settings();
                }
            }
        }
    }
}
