using System;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace DalraNo.Telemetry
{
    public static class Logging
    {
        /// <summary>
        /// The program's own folder under the user's local application data; the log and the
        /// telemetry file live there.
        /// </summary>
        internal static string Folder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.Name);

        internal static string LogFilePath => Path.Combine(Folder, AppInfo.Name + ".log");

        /// <summary>
        /// Sends every logger to the program's log file: Trace and up in debug mode, Info and up
        /// otherwise.
        /// </summary>
        public static void Initialize(bool debug, string gazeDeviceInfo = null)
        {
            Directory.CreateDirectory(Folder);
            var config = new LoggingConfiguration();
            var file = new FileTarget("file")
            {
                FileName = LogFilePath,
                Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}"
            };
            config.AddRule(debug ? LogLevel.Trace : LogLevel.Info, LogLevel.Fatal, file);
            LogManager.Configuration = config;

            if (gazeDeviceInfo != null)
                LogManager.GetCurrentClassLogger().Info($"Gaze device: {gazeDeviceInfo}");
        }
    }
}
