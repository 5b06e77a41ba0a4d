/*
 * Chooses and connects an eye tracker, reusing the cached device while it still reports
 * Initializing or Tracking. Otherwise the device type named in the saved setting is tried first,
 * then each known type in a fixed order; each unavailable one is disposed, and NoGazeDevice is the
 * final fallback. A device that connects has its class name saved to the settings so the next
 * search begins with it. DeviceAdded and DeviceUnavailable are raised on pool threads.
 * DeviceUnavailable fires only when the previous result was not already a NoGazeDevice, so
 * repeated failures report once.
 */
using NLog;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DalraNo.GazeInput
{
    public static class GazeDeviceDetector
    {
        public static event EventHandler DeviceAdded;
        public static event EventHandler DeviceUnavailable;
        public static event EventHandler<MessageEventArgs> DeviceError;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Last result of FindGazeDevice, including a NoGazeDevice; used both for reuse and to
        /// suppress repeated DeviceUnavailable events.
        /// </summary>
        private static IGazeDevice _deviceCache;

        /// <summary>
        /// Null and every status other than Initializing or Tracking count as unavailable.
        /// </summary>
        private static bool IsAvailable(IGazeDevice gazeDevice)
        {
            if (gazeDevice == null) return false;
            switch (gazeDevice.DeviceStatus)
            {
                case DeviceStatus.Initializing:
                case DeviceStatus.Tracking:
                    return true;
                default:
                    return false;
            }
        }

        public static IGazeDevice FindGazeDevice()
        {
            // A cached NoGazeDevice reports NotAvailable, so while no tracker is found every call
            // repeats the full probe.
            if (_deviceCache != null && IsAvailable(_deviceCache))
            {
                Logger.Info(_deviceCache.Information);
                return _deviceCache;
            }
            IGazeDevice gazeDevice = null;
            // An empty setting or an unknown name goes straight to probing.
            if (!string.IsNullOrEmpty(Properties.Settings.Default.GazeDevice))
            {
                switch (Properties.Settings.Default.GazeDevice)
                {
                    case "Tobii.StreamEngine":
                        gazeDevice = new Tobii.StreamEngine(); break;
                    case "Tellus.StreamEngine":
                        gazeDevice = new Tellus.StreamEngine(); break;
                    case "SmartEye.Lumini":
                        gazeDevice = new SmartEye.Lumini(); break;
                    case "EyeTech.EyeOn":
                        gazeDevice = new EyeTech.EyeOn(); break;
                    case "EyeTech.EyeTechDS":
                        gazeDevice = new EyeTech.EyeTechDS(); break;
                    case "Alea.Alea":
                        gazeDevice = new Alea.Alea(); break;
                    case "Irisbond.Duo":
                        gazeDevice = new Irisbond.Duo(); break;
                    case "Irisbond.Hiru":
                        gazeDevice = new Irisbond.Hiru(); break;
                    case "EyeGazeInc.EyeGazeEdge":
                        gazeDevice = new EyeGazeInc.EyeGazeEdge(); break;
                    default:
                        gazeDevice = null;
                        break;
                }
                if (gazeDevice != null)
                {
                    // An unavailable configured device is disposed and the probe order below takes
                    // over.
                    if (!IsAvailable(gazeDevice))
                    {
                        gazeDevice.Dispose();
                        gazeDevice = null;
                    }
                }
            }
            if (gazeDevice == null)
            {
                // Probe order is Tobii, Tellus, SmartEye, EyeOn, EyeTechDS, Alea, Hiru, Duo,
                // EyeGazeEdge, and the first available one is kept; this order puts Hiru before
                // Duo, unlike the switch.
                gazeDevice = new Tobii.StreamEngine();
                if (!IsAvailable(gazeDevice))
                {
                    gazeDevice?.Dispose();
                    gazeDevice = new Tellus.StreamEngine();
                    if (!IsAvailable(gazeDevice))
                    {
                        gazeDevice?.Dispose();
                        gazeDevice = new SmartEye.Lumini();
                        if (!IsAvailable(gazeDevice))
                        {
                            gazeDevice?.Dispose();
                            gazeDevice = new EyeTech.EyeOn();
                            if (!IsAvailable(gazeDevice))
                            {
                                gazeDevice?.Dispose();
                                gazeDevice = new EyeTech.EyeTechDS();
                                if (!IsAvailable(gazeDevice))
                                {
                                    gazeDevice?.Dispose();
                                    gazeDevice = new Alea.Alea();
                                    if (!IsAvailable(gazeDevice))
                                    {
                                        gazeDevice?.Dispose();
                                        gazeDevice = new Irisbond.Hiru();
                                        if (!IsAvailable(gazeDevice))
                                        {
                                            gazeDevice?.Dispose();
                                            gazeDevice = new Irisbond.Duo();
                                            if (!IsAvailable(gazeDevice))
                                            {
                                                gazeDevice?.Dispose();
                                                gazeDevice = new EyeGazeInc.EyeGazeEdge();
                                                if (!IsAvailable(gazeDevice))
                                                {
                                                    gazeDevice?.Dispose();
                                                    // Reached only when every probe failed; the event
                                                    // below uses the fallback device as its sender.
                                                    gazeDevice = new NoGazeDevice();
                                                    if (!(_deviceCache is NoGazeDevice))
                                                    {
                                                        Logger.Warn("No Eye Tracker Detected");
                                                        // Handlers run on a pool thread, so subscribers
                                                        // must marshal UI work themselves.
                                                        Task.Run(() => DeviceUnavailable?.Invoke(gazeDevice, null));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // A NoGazeDevice skips connecting and is cached and returned as is.
            if (!(gazeDevice is NoGazeDevice))
            {
                // Adds the handlers DeviceError holds at this moment, so errors raised during
                // Connect reach them; handlers added to DeviceError later are not included.
                gazeDevice.GazeError += DeviceError;
                Logger.Info(gazeDevice.Information);
                if (gazeDevice.Connect())
                {
                    // Each gaze point from the connected device is also passed to
                    // Metrics.Measure.Tick.
                    gazeDevice.GazePoint += Metrics.Measure.Tick;
                    var type = gazeDevice.GetType();
                    // Drops the first two namespace segments, e.g.
                    // DalraNo.GazeInput.Tobii.StreamEngine becomes "Tobii.StreamEngine", matching
                    // the switch keys above.
                    var className = type.Namespace.Split('.').Skip(2).Append(type.Name).Aggregate((c, n) => c + "." + n);
                    // Saving the class name lets the next search find this device through the
                    // switch.
                    Properties.Settings.Default.GazeDevice = className;
                    try {
                        // A failed save is only logged; the connected device is still cached and
                        // returned.
                        Properties.Settings.Default.Save();
                    } catch (System.Configuration.ConfigurationErrorsException ex) {
                        Logger.Warn(ex.Message);
                    }
                }
                else
                {
                    // A device that fails to connect is disposed and replaced by no device.
                    gazeDevice.Dispose();
                    gazeDevice.GazeError -= DeviceError;
                    gazeDevice = new NoGazeDevice();
                    if (!(_deviceCache is NoGazeDevice))
                    {
                        Task.Run(() => DeviceUnavailable?.Invoke(gazeDevice, null));
                    }
                }
                // DeviceAdded fires only for a device that connected.
                if (!(gazeDevice is NoGazeDevice))
                {
                    Task.Run(() => DeviceAdded?.Invoke(gazeDevice, null));
                }
                // Removes the same delegate added before Connect, so this subscription only
                // covered errors raised while connecting.
                gazeDevice.GazeError -= DeviceError;
            }
            _deviceCache = gazeDevice;
            return gazeDevice;
        }
    }
}
