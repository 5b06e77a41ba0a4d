/*
 * Simulates an eye tracker. Connect starts a high-priority background thread that, each frame,
 * picks a jittered sleep, may start or end a blink, may drift or jump the gaze, adds noise, and
 * raises GazePoint with pixel coordinates on the primary screen. Gaze position is kept in _x and
 * _y as percentages of the screen. The loop runs until Dispose sets _disposed, which also restores
 * the timer resolution raised in Connect.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

namespace DalraNo.GazeInput
{
    public sealed class PseudoGazeDevice : IGazeDevice
    {
        public string Information
        {
            get { return string.Format("PseudoGaze (fps: {0} jitter: {1} noise: {2})", FPS, JitterRangeMilliseconds, NoiseRange); }
        }
        private const int JitterRangeMilliseconds = 20;
        private const int NoiseRange = 2;
        private const int FPS = 30;
        private const double WanderProbability = 0.05;
        private const int WanderRange = 2;
        private const int OffscreenBounds = 2;
        private const double BlinkProbability = 0.05;
        private const double BlinkDurationSeconds = 0.3;
        private const double SaccadeProbability = 0.05;
        /// <summary>
        /// Integer division: 1000 / 30 gives 33 ms per frame.
        /// </summary>
        private const int FrameTickMilliseconds = 1000 / FPS;
        private EyeDetectionStatus eyeDetectionStatus;
        /// <summary>
        /// Percent of screen width and height; wandering may leave them up to two points outside
        /// 0..100.
        /// </summary>
        private int _x = 50;
        private int _y = 50;
        /// <summary>
        /// DateTime.MinValue means no blink is in progress.
        /// </summary>
        private DateTime _blinkEnd = DateTime.MinValue;
        private readonly Random _random = new Random();
        /// <summary>
        /// Set by Dispose and checked once per frame by the reader thread, which then exits after
        /// its current sleep.
        /// </summary>
        private bool _disposed = false;
        private System.Threading.Thread _readEngineCallbacksThread;

        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        static extern void TimeBeginPeriod(int t);

        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
        static extern void TimeEndPeriod(int t);

        public EyeDetectionStatus EyeDetectionStatus
        {
            get { return eyeDetectionStatus; }
        }

        /// <summary>
        /// Reports Tracking even before Connect or after Dispose.
        /// </summary>
        public DeviceStatus DeviceStatus
        {
            get { return DeviceStatus.Tracking; }
        }

        public event EventHandler<GazeEventArgs> GazePoint;
        public event EventHandler<MessageEventArgs> GazeError;

        public Task<bool> Calibrate(Window parentWindow)
        {
            // Nothing to calibrate.
            return Task.FromResult(false);
        }

        public bool Connect()
        {
            // Raises the system timer resolution to 1 ms so short Sleep calls track the frame
            // interval; Dispose restores it.
            TimeBeginPeriod(1);

            // A background thread does not keep the process alive on exit.
            _readEngineCallbacksThread = new System.Threading.Thread(ReadEngineCallbacks)
            {
                IsBackground = true, 
                Name = "PseudoGazeReader", 
                Priority = System.Threading.ThreadPriority.Highest
            };
            _readEngineCallbacksThread.Start();
            return true;
        }
        private void ReadEngineCallbacks()
        {
            eyeDetectionStatus = EyeDetectionStatus.TwoEyes;
            while (!_disposed)
            {
                var timestamp = DateTime.Now;
                // The jittered delay is computed first but slept only after the event is raised.
                var sleepMilliseconds = GazeJitter();
                GazeBlink();
                GazeWander();
                GazeSaccade();
                // Noise is applied to the reported point only; _x and _y keep the noise-free
                // position.
                var (x, y) = GazeNoise();
                if (eyeDetectionStatus != EyeDetectionStatus.NoEyes)
                {
                    // Integer math converts percent to pixels, truncating: x 33 on a 1920-wide
                    // screen gives 633. Passing scaled false makes GazeEventArgs derive Scaled.
                    var gazeEventArgs = new GazeEventArgs(
                        x * System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width / 100, 
                        y * System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height / 100, 
                        Constants.CurrentTimeStamp(), 
                        false, 
                        eyeDetectionStatus);
                    
                    GazePoint?.Invoke(this, gazeEventArgs);
                }
                else
                {
                    // During a blink, NaN coordinates still produce an event so consumers see loss of
                    // eyes.
                    GazePoint?.Invoke(this, new GazeEventArgs(double.NaN, double.NaN, Constants.CurrentTimeStamp(), false, eyeDetectionStatus));
                }
                System.Threading.Thread.Sleep(sleepMilliseconds);
            }
        }

        private int GazeJitter()
        {
            // Next's upper bound is exclusive, so the offset is -20..19 and the sleep is 14..53
            // ms.
            return FrameTickMilliseconds - _random.Next(-JitterRangeMilliseconds, JitterRangeMilliseconds);
        }

        private void GazeBlink()
        {
            if (_blinkEnd != DateTime.MinValue)
            {
                if (DateTime.Now < _blinkEnd)
                    return;
                eyeDetectionStatus = EyeDetectionStatus.TwoEyes;
                _blinkEnd = DateTime.MinValue;
            }
            else
            {
                // 50,000 chances in 1,000,000, so each frame has a 5% chance to start a blink.
                if (_random.Next(1000000) < BlinkProbability * 1000000)
                {
                    eyeDetectionStatus = EyeDetectionStatus.NoEyes;
                    // Frames within the next 0.3 s report NoEyes.
                    _blinkEnd = DateTime.Now.AddSeconds(BlinkDurationSeconds);
                }
                else
                {
                    eyeDetectionStatus = EyeDetectionStatus.TwoEyes;
                }
            }
        }

        private void GazeWander()
        {
            // True on every frame of a blink, so the position is re-randomized each time and the
            // gaze reappears at a random spot.
            if (eyeDetectionStatus == EyeDetectionStatus.NoEyes)
            {
                // Put them back on screen
                _x = _random.Next(0, 100);
                _y = _random.Next(0, 100);
            }
            else
            {
                // If not blinking check for wandering - not wandering if blinking
                if (_random.Next(1000000) < WanderProbability * 1000000)
                {
                    // Steps of -2..1 per axis, since the upper bound is exclusive.
                    _x += _random.Next(-WanderRange, WanderRange);
                    _y += _random.Next(-WanderRange, WanderRange);
                }
                // Positions within two points outside 0..100 are kept; beyond that they snap to
                // the nearest edge.
                if (_x < -OffscreenBounds)
                    _x = 0;
                if (_x > 100 + OffscreenBounds)
                    _x = 100;
                if (_y < -OffscreenBounds)
                    _y = 0;
                if (_y > 100 + OffscreenBounds)
                    _y = 100;
            }
        }

        private void GazeSaccade()
        {
            // 5% per frame, also during a blink; the target lands in 10..89.
            if (_random.Next(1000000) < SaccadeProbability * 1000000)
            {
                _x = _random.Next(10, 90);
                _y = _random.Next(10, 90);
            }
        }

        private (int x, int y) GazeNoise()
        {
            return (_x + _random.Next(-NoiseRange, NoiseRange), _y + _random.Next(-NoiseRange, NoiseRange));
        }

        public void Dispose()
        {
            _disposed = true;
            // Ends the timer period only if Connect ran, pairing with its TimeBeginPeriod call.
            if (_readEngineCallbacksThread != null) TimeEndPeriod(1);
            GC.SuppressFinalize(this);
        }
    }
}
