using System;
using System.Device.Location;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using NLog;

namespace DalraNo.Location
{
    /// <summary>
    /// Collects the device's position in the background and keeps the latest as short text.
    /// </summary>
    public static class Watcher
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static object _watcher;

        /// <summary>
        /// The latest position as "latitude,longitude", or null while none is known.
        /// </summary>
        public static string Location { get; private set; }

        public static void Collect()
        {
            Task.Run(() =>
            {
                try
                {
                    Start();
                }
                catch (Exception e)
                {
                    // System.Device is missing, or the location service can't be used.
                    Logger.Info($"Location unavailable: {e.Message}");
                }
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Start()
        {
            if (_watcher != null)
                return;
            var watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.Default);
            watcher.PositionChanged += (s, e) =>
            {
                var c = e.Position.Location;
                if (!c.IsUnknown)
                    Location = string.Format(CultureInfo.InvariantCulture, "{0:F3},{1:F3}", c.Latitude, c.Longitude);
            };
            _watcher = watcher;
            // Start without suppressing permission prompts and without waiting for a fix.
            watcher.Start(false);
        }
    }
}
