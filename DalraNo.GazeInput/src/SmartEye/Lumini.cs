/*
 * Connects to a SmartEye tracking server through the native JSON-RPC library, starts tracking,
 * subscribes to gaze notifications and turns each into a GazeEventArgs. Initialize lazily opens
 * one handle from the host and port in the user settings and is called first by Information,
 * DeviceStatus, Connect and Calibrate, so any of them can open the connection. Server calls go
 * through Request, which blocks its thread until the answer or a five-second timeout.
 * Notifications arrive on the library's thread, where OnGaze updates the status and raises
 * GazePoint or GazeError.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using NLog;

namespace DalraNo.GazeInput.SmartEye
{
    /// <summary>
    /// Adapter for SmartEye trackers through the tracking server's JSON-RPC library. Gaze comes
    /// from the server's "gaze" notifications, as 0..1 screen points.
    /// </summary>
    public class Lumini : IGazeDevice
    {
        /// <summary>
        /// Used both as the wait for each Request answer and as the timeout passed with each sample
        /// collection.
        /// </summary>
        private const int RequestTimeoutMilliseconds = 5000;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public event EventHandler<GazeEventArgs> GazePoint;
        public event EventHandler<MessageEventArgs> GazeError;

        /// <summary>
        /// Only points with at least one valid eye pass through this filter.
        /// </summary>
        private readonly GainFilter _filter = new GainFilter();
        /// <summary>
        /// Kept in fields so the native side's function pointers stay alive.
        /// </summary>
        private readonly seCallback _connected;
        private readonly seCallback _disconnected;
        private readonly seNotificationCallback _gazeNotification;
        /// <summary>
        /// Zero means no handle; Initialize sets it and Free clears it.
        /// </summary>
        private IntPtr _handle = IntPtr.Zero;
        /// <summary>
        /// Starts true so samples set Tracking until Connect reads the server state; a successful
        /// Calibrate sets it true again.
        /// </summary>
        private bool _calibrated = true;
        /// <summary>
        /// Once set by Dispose, Initialize returns false and opens no new handle.
        /// </summary>
        private bool _disposed;

        public Lumini()
        {
            _connected = _ => Logger.Debug("SmartEye connected");
            _disconnected = _ =>
            {
                EyeDetectionStatus = EyeDetectionStatus.NoEyes;
                DeviceStatus = DeviceStatus.DeviceNotConnected;
                GazeError?.Invoke(this, new NotFoundEventArgs("SmartEye disconnected"));
            };
            _gazeNotification = OnGaze;
        }

        public string Information
        {
            get
            {
                // Null when no connection could be made; a failed product request still gives the
                // text, with an empty product name.
                if (!Initialize()) return null;
                var product = Request(cb => SEJsonRpc.seGetProductName(_handle, cb, IntPtr.Zero));
                return $"SmartEye {product}";
            }
        }

        private EyeDetectionStatus eyeDetectionStatus;
        public EyeDetectionStatus EyeDetectionStatus
        {
            get { return eyeDetectionStatus; }
            private set
            {
                if (eyeDetectionStatus != value) Logger.Trace($"EyeDetectionStatus {value}");
                eyeDetectionStatus = value;
            }
        }

        private DeviceStatus deviceStatus;
        public DeviceStatus DeviceStatus
        {
            get
            {
                // Reading the status can open the connection; if that fails the status becomes
                // NotAvailable, otherwise the stored value is returned.
                if (!Initialize()) DeviceStatus = DeviceStatus.NotAvailable;
                return deviceStatus;
            }
            private set
            {
                if (deviceStatus != value) Logger.Debug($"DeviceStatus {value}");
                deviceStatus = value;
            }
        }

        private bool Initialize()
        {
            if (_disposed) return false;
            if (_handle == IntPtr.Zero)
            {
                var settings = Properties.Settings.Default;
                try
                {
                    var result = SEJsonRpc.seInitialize(ref _handle, settings.SmartEyeHost, settings.SmartEyePort, _disconnected, IntPtr.Zero, _connected, IntPtr.Zero);
                    if (result.requestStatus == SEJsonRpcRequestStatus.FAILED)
                    {
                        Logger.Trace($"seInitialize {SEJsonRpc.seParseSEErrorId(ref result)}");
                        // A failed initialize releases the handle, so the next call tries afresh.
                        Free();
                        return false;
                    }
                }
                catch (DllNotFoundException)
                {
                    // The handle stays zero, so every later call tries again.
                    Logger.Trace("SmartEye SEJsonRpc Not Installed");
                    return false;
                }
            }
            // A handle that is not connected counts as failure but is kept for the next attempt.
            if (SEJsonRpc.seGetConnectionStatus(_handle) == SEJsonRpcConnectionStatus.NOT_CONNECTED)
                return false;
            // Only NotAvailable moves to Initializing; a status already set, such as
            // NotCalibrated, is left alone.
            if (deviceStatus == DeviceStatus.NotAvailable)
                DeviceStatus = DeviceStatus.Initializing;
            return true;
        }

        public bool Connect()
        {
            Logger.Trace("Connect");
            if (!Initialize())
            {
                GazeError?.Invoke(this, new NotFoundEventArgs());
                return false;
            }
            // A null answer, from failure or timeout, stops Connect before subscribing.
            if (Request(cb => SEJsonRpc.seStartTracking(_handle, cb, IntPtr.Zero)) == null)
            {
                GazeError?.Invoke(this, new StartFailedEventArgs("seStartTracking"));
                return false;
            }
            var subscribed = SEJsonRpc.seSubscribeToNotification(_handle, "gaze", _gazeNotification, IntPtr.Zero);
            if (subscribed.requestStatus == SEJsonRpcRequestStatus.FAILED)
            {
                GazeError?.Invoke(this, new StartFailedEventArgs($"seSubscribeToNotification {SEJsonRpc.seParseSEErrorId(ref subscribed)}"));
                return false;
            }
            // The server's state says whether a gaze calibration is loaded.
            var state = Request(cb => SEJsonRpc.seGetState(_handle, cb, IntPtr.Zero));
            // The state is searched as text for that exact spelling without spaces; a null state
            // from a failed request counts as calibrated.
            _calibrated = !(state?.Contains("\"gazeCalibrated\":false") ?? false);
            if (!_calibrated)
            {
                // Connect still returns true: samples flow, but OnGaze sets Tracking only when
                // calibrated, so the status stays NotCalibrated.
                DeviceStatus = DeviceStatus.NotCalibrated;
                GazeError?.Invoke(this, new MessageEventArgs("SmartEye not calibrated"));
            }
            return true;
        }

        /// <summary>
        /// Parameters: {"timestamp": ms, "x": 0..1, "y": 0..1, "leftEyeValid": bool, "rightEyeValid": bool}.
        /// </summary>
        private void OnGaze(IntPtr notificationName, IntPtr jsonParams, IntPtr userContext)
        {
            try
            {
                // A zero parameter pointer parses as an empty object, so both eyes read invalid
                // and a no-eyes sample is raised with a local timestamp.
                using (var json = JsonDocument.Parse(Marshal.PtrToStringAnsi(jsonParams) ?? "{}"))
                {
                    var root = json.RootElement;
                    bool left = root.TryGetProperty("leftEyeValid", out var l) && l.GetBoolean();
                    bool right = root.TryGetProperty("rightEyeValid", out var r) && r.GetBoolean();
                    long timestamp = root.TryGetProperty("timestamp", out var t) ? t.GetInt64() : Constants.CurrentTimeStamp();
                    // Both valid gives TwoEyes, one gives OneEye, neither gives NoEyes.
                    EyeDetectionStatus = left && right ? EyeDetectionStatus.TwoEyes : left || right ? EyeDetectionStatus.OneEye : EyeDetectionStatus.NoEyes;
                    if (_calibrated) DeviceStatus = DeviceStatus.Tracking;
                    if (EyeDetectionStatus == EyeDetectionStatus.NoEyes)
                    {
                        GazePoint?.Invoke(this, new GazeEventArgs(double.NaN, double.NaN, timestamp, false, eyeDetectionStatus));
                        return;
                    }
                    // A missing x or y throws here, and the catch reports it as a read error.
                    var gaze = new GazeEventArgs(root.GetProperty("x").GetDouble(), root.GetProperty("y").GetDouble(), timestamp, true, eyeDetectionStatus);
                    GazePoint?.Invoke(this, _filter.Update(gaze));
                }
            }
            catch (Exception e)
            {
                // Exceptions are reported, not rethrown, so none leaves the native callback.
                GazeError?.Invoke(this, new ReadDataEventArgs(e.Message));
            }
        }

        /// <summary>
        /// Collects samples at the usual points on the screen object, then computes and applies
        /// the gaze calibration.
        /// </summary>
        public async Task<bool> Calibrate(Window parentWindow)
        {
            if (!Initialize()) return false;
            // Earlier samples are cleared first; this request's result is not checked.
            Request(cb => SEJsonRpc.seClearAllTargetSamples(_handle, cb, IntPtr.Zero));
            // Each point's index is its target id; the blocking Request runs on a worker thread so
            // the target window stays responsive.
            var collected = await CalibrationTargets.Show(parentWindow, CalibrationTargets.Usual, (i, p) => Task.Run(() =>
                Request(cb => SEJsonRpc.seStartCollectSamplesObject(_handle, i, "Screen", p.X, p.Y, 0, RequestTimeoutMilliseconds, cb, IntPtr.Zero)) != null));
            if (!collected) return false;
            // Applying runs only after computing succeeded; both block, so they run off the
            // calling thread.
            var applied = await Task.Run(() => Request(cb => SEJsonRpc.seCalibrateGaze(_handle, cb, IntPtr.Zero)) != null
                                            && Request(cb => SEJsonRpc.seApplyGazeCalibration(_handle, cb, IntPtr.Zero)) != null);
            if (applied)
            {
                _calibrated = true;
                DeviceStatus = DeviceStatus.Tracking;
            }
            return applied;
        }

        /// <summary>
        /// Sends a request and waits for its answer: the JSON response, or null when it failed or
        /// did not come in time.
        /// </summary>
        private string Request(Func<seFunctionCallback, SEJsonRpcRequestResult> call)
        {
            var answer = new TaskCompletionSource<string>();
            seFunctionCallback callback = (result, _) => answer.TrySetResult(Response(result));
            var request = call(callback);
            // A request that is already OK or FAILED is answered at once, without waiting.
            if (request.requestStatus != SEJsonRpcRequestStatus.PENDING)
                return Response(request);
            var done = answer.Task.Wait(RequestTimeoutMilliseconds);
            // Keeps the callback delegate reachable for the whole wait, so its function pointer
            // stays valid until then.
            GC.KeepAlive(callback);
            return done ? answer.Task.Result : null;
        }

        private static string Response(SEJsonRpcRequestResult result)
        {
            // A success with no body gives an empty string, so callers testing for null still see
            // success.
            if (result.requestStatus == SEJsonRpcRequestStatus.OK)
                return Marshal.PtrToStringAnsi(result.jsonResponse) ?? "";
            Logger.Warn($"SmartEye request failed {SEJsonRpc.seParseSEErrorId(ref result)} {Marshal.PtrToStringAnsi(result.requestError)}");
            return null;
        }

        private void Free()
        {
            if (_handle == IntPtr.Zero) return;
            SEJsonRpc.seFree(_handle);
            _handle = IntPtr.Zero;
        }

        public void Dispose()
        {
            // Set first, so no later status read or call can open a new connection.
            _disposed = true;
            EyeDetectionStatus = EyeDetectionStatus.NoEyes;
            DeviceStatus = DeviceStatus.NotAvailable;
            if (_handle != IntPtr.Zero)
            {
                // Unsubscribes while the handle is still valid, then frees it.
                SEJsonRpc.seUnsubscribeToNotification(_handle, "gaze");
                Free();
            }
        }
    }
}
