/*
 * Follows a shared eye tracker's samples and turns them, for each window, into a moving dot and
 * dwell clicks on buttons. The static half keeps one tracker for all live pointers. A pointer made
 * while there is no tracker and no search starts a timer that keeps asking the detector. Adopt
 * takes the first usable device and stops the timer, and the last Dispose lets the device go. Each
 * sample goes from the tracker's thread to every pointer's window dispatcher. There Update moves
 * the dot, finds the button under the gaze and steps the dwell state machine.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DalraNo.GazeInput;
using DalraNo.GazePointer.Enums;
using NLog;

namespace DalraNo.GazePointer
{
    /// <summary>
    /// Shows where the user looks over one window and clicks that window's buttons by dwell.
    /// All pointers share one tracker, found by the detector and retried while there is none.
    /// </summary>
    public sealed class GazePointer : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly object DeviceLock = new object();
        /// <summary>
        /// Live pointers; guarded by DeviceLock together with _device and _retryTimer, and copied
        /// before being walked on the tracker's thread.
        /// </summary>
        private static readonly List<GazePointer> Pointers = new List<GazePointer>();
        private static IGazeDevice _device;
        private static Timer _retryTimer;
        /// <summary>
        /// 1 while a FindDevice search runs, 0 otherwise; changed only through Interlocked.
        /// </summary>
        private static int _finding;

        /// <summary>
        /// Used when neither the callback nor the constructor gives parameters: the same quick
        /// timing as GazeDelay's.
        /// </summary>
        private static readonly GazeClickParameters QuickClickParameters = new GazeClickParameters
        {
            MouseDownDelay = 50,
            MouseUpDelay = 50,
            RepeatMouseDownDelay = 100
        };

        private readonly Window _window;
        private readonly GazeClickParameters _gazeClickParameters;
        private readonly Func<FrameworkElement, GazeClickParameters> _interruptionCallback;
        private readonly Popup _indicator;
        private GazeDot _gazeDot;

        /// <summary>
        /// Dwell state of this pointer: the button under the gaze, the timing chosen for it, and
        /// when the current state began.
        /// </summary>
        private ButtonBase _target;
        private GazeClickParameters _targetParameters;
        private DwellState _state;
        private DateTime _stateSince;

        /// <summary>
        /// Waiting until the first press, Pressed while the mouse is down, Released between a click
        /// and the next repeat press.
        /// </summary>
        private enum DwellState { Waiting, Pressed, Released }

        /// <summary>
        /// The tracker's and the detector's errors.
        /// </summary>
        public static event EventHandler<MessageEventArgs> Error;

        /// <summary>
        /// Every gaze sample of the current tracker, on the tracker's thread.
        /// </summary>
        public static event EventHandler<GazeEventArgs> GazePoint;

        static GazePointer()
        {
            // Detector errors reach subscribers through the same Error event as the tracker's
            // errors.
            GazeDeviceDetector.DeviceError += (s, e) => Error?.Invoke(s, e);
        }

        public GazePointer(Window parentWindow, GazeClickParameters gazeClickParameters,
            Func<FrameworkElement, GazeClickParameters> interruptionCallback, GazeDot gazeIndicator)
        {
            _window = parentWindow;
            _gazeClickParameters = gazeClickParameters;
            _interruptionCallback = interruptionCallback;
            _indicator = new Popup
            {
                PlacementTarget = parentWindow,
                Placement = PlacementMode.Absolute,
                AllowsTransparency = true,
                IsHitTestVisible = false,
                Focusable = false
            };
            // Goes through the setter so the popup's child matches the chosen dot from the start.
            GazeDot = gazeIndicator;
            lock (DeviceLock)
            {
                Pointers.Add(this);
                // Only a pointer that finds neither a device nor a running timer starts one. A due
                // time of 0 runs the first search at once on a pool thread, then again every
                // NotConnectedRetryMilliseconds. A pointer made after the last Dispose starts it
                // again.
                if (_device == null && _retryTimer == null)
                    _retryTimer = new Timer(_ => FindDevice(), null, 0, Constants.NotConnectedRetryMilliseconds);
            }
        }

        public static string DeviceInformation => _device?.Information;

        /// <summary>
        /// Without a tracker these report NotAvailable and NoEyes rather than null.
        /// </summary>
        public static DeviceStatus DeviceStatus => _device?.DeviceStatus ?? DeviceStatus.NotAvailable;

        public static EyeDetectionStatus EyeDetectionStatus => _device?.EyeDetectionStatus ?? EyeDetectionStatus.NoEyes;

        /// <summary>
        /// The type of the current tracker, null while there is none.
        /// </summary>
        public static Type GazeDeviceType => _device?.GetType();

        /// <summary>
        /// The Alea tracker's glasses mode; false for any other tracker.
        /// </summary>
        public static bool GlassesMode
        {
            get => _device is GazeInput.Alea.Alea alea && alea.GlassesMode;
            set
            {
                // Setting it is ignored when the tracker is not an Alea.
                if (_device is GazeInput.Alea.Alea alea)
                    alea.GlassesMode = value;
            }
        }

        public GazeDot GazeDot
        {
            get => _gazeDot;
            set
            {
                _gazeDot = value;
                // Off gives a null child, so MoveIndicator then stops opening the popup.
                _indicator.Child = MakeIndicator(value);
                if (value == GazeDot.Off)
                    _indicator.IsOpen = false;
            }
        }

        /// <summary>
        /// The tracker's own calibration; false where there is no tracker or it does not calibrate.
        /// </summary>
        public Task<bool> LaunchRecalibration()
        {
            // Read once, so a Dispose on another thread that sets _device to null cannot make this
            // a call on null.
            var device = _device;
            if (device == null)
                return Task.FromResult(false);
            // Only a NotSupportedException thrown by the call itself becomes false; a failure
            // inside the returned task reaches the caller through the task.
            try
            {
                return device.Calibrate(_window);
            }
            catch (NotSupportedException)
            {
                return Task.FromResult(false);
            }
        }

        public void Dispose()
        {
            lock (DeviceLock)
            {
                Pointers.Remove(this);
                // The last pointer stops the search and unsubscribes and disposes the shared
                // tracker, so a later pointer starts over with a new search.
                if (Pointers.Count == 0)
                {
                    _retryTimer?.Dispose();
                    _retryTimer = null;
                    if (_device != null)
                    {
                        _device.GazePoint -= OnGazePoint;
                        _device.GazeError -= OnGazeError;
                        _device.Dispose();
                        _device = null;
                    }
                }
            }
            // Outside the lock: this pointer's own popup closes, and a pressed button gets a mouse
            // up without a click.
            _indicator.IsOpen = false;
            _indicator.Child = null;
            Release(false);
        }

        private static void FindDevice()
        {
            // A slow search must not overlap the next retry.
            if (Interlocked.Exchange(ref _finding, 1) == 1)
                return;
            try
            {
                // The search may be slow; it runs on the timer's pool thread and not under
                // DeviceLock.
                Adopt(GazeDeviceDetector.FindGazeDevice());
            }
            finally
            {
                Interlocked.Exchange(ref _finding, 0);
            }
        }

        private static void Adopt(IGazeDevice device)
        {
            // A NoGazeDevice, or a device that reports NotAvailable, is dropped and the timer
            // keeps retrying, except in debug mode.
            if (device is NoGazeDevice || device.DeviceStatus == DeviceStatus.NotAvailable)
            {
                if (!Reliability.DebugMode.Debug)
                    return;
                // Lets the screens be tried without a tracker.
                device = new PseudoGazeDevice();
            }
            lock (DeviceLock)
            {
                // Another search already won, or every pointer was disposed in the meantime: the
                // current device is kept, and the new one is disposed unless it is that same
                // device.
                if (_device != null || Pointers.Count == 0)
                {
                    if (device != _device) device.Dispose();
                    return;
                }
                // From here OnGazePoint and OnGazeError serve every pointer, and the retries end
                // with the timer.
                _device = device;
                _retryTimer?.Dispose();
                _retryTimer = null;
                device.GazePoint += OnGazePoint;
                device.GazeError += OnGazeError;
            }
            Logger.Info($"Gaze device {device.Information}");
            if (device is PseudoGazeDevice)
            {
                // Measured as the detector measures a tracker it connects.
                device.GazePoint += GazeInput.Metrics.Measure.Tick;
                device.Connect();
            }
        }

        private static void OnGazeError(object sender, MessageEventArgs e) => Error?.Invoke(sender, e);

        /// <summary>
        /// Comes on the tracker's thread; each pointer handles it on its window's thread.
        /// </summary>
        private static void OnGazePoint(object sender, GazeEventArgs e)
        {
            // Raised first, on the tracker's thread, before any window sees the sample.
            GazePoint?.Invoke(sender, e);
            GazePointer[] pointers;
            // Copied under the lock, so pointers may be added or disposed while the sample is
            // passed on.
            lock (DeviceLock)
                pointers = Pointers.ToArray();
            // BeginInvoke queues Update without waiting, so a slow window holds up neither the
            // tracker's thread nor the other windows.
            foreach (var pointer in pointers)
                pointer._window.Dispatcher.BeginInvoke(new Action(() => pointer.Update(e)));
        }

        private void Update(GazeEventArgs e)
        {
            // A sample counts only with eyes, real coordinates and a shown, enabled window
            // attached to a presentation source, which PointFromScreen and MoveIndicator need.
            // Otherwise the dot hides, and a pressed button gets a mouse up without a click.
            var seen = e.Eyes != EyeDetectionStatus.NoEyes && !double.IsNaN(e.Screen.X) && !double.IsNaN(e.Screen.Y)
                       && _window.IsVisible && _window.IsEnabled && PresentationSource.FromVisual(_window) != null;
            if (!seen)
            {
                _indicator.IsOpen = false;
                Release(false);
                return;
            }
            var inWindow = _window.PointFromScreen(e.Screen);
            MoveIndicator(inWindow);
            // Only windows marked by GazeAware.SetGazeAware can be clicked; other windows pass
            // null, which ends any dwell.
            Dwell(GazeAware.IsGazeAware(_window) ? ButtonAt(inWindow) : null);
        }

        private void MoveIndicator(Point inWindow)
        {
            if (_gazeDot == GazeDot.Off || !(_indicator.Child is FrameworkElement dot))
                return;
            // Popup offsets are in device-independent units of the screen.
            var screen = _window.PointToScreen(inWindow);
            var fromDevice = PresentationSource.FromVisual(_window).CompositionTarget.TransformFromDevice;
            var at = fromDevice.Transform(screen);
            _indicator.HorizontalOffset = at.X - dot.Width / 2;
            _indicator.VerticalOffset = at.Y - dot.Height / 2;
            _indicator.IsOpen = true;
        }

        private ButtonBase ButtonAt(Point inWindow)
        {
            // A gaze outside the window's client area never picks a button.
            if (inWindow.X < 0 || inWindow.Y < 0 || inWindow.X > _window.ActualWidth || inWindow.Y > _window.ActualHeight)
                return null;
            var hit = _window.InputHitTest(inWindow) as DependencyObject;
            // Walks up from the hit element to the nearest ButtonBase. Elements that are not
            // visuals, such as text content, go up through the logical tree.
            while (hit != null && !(hit is ButtonBase))
                hit = hit is Visual || hit is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(hit) : LogicalTreeHelper.GetParent(hit);
            var button = hit as ButtonBase;
            // A disabled or hidden button is treated like no button.
            return button != null && button.IsEnabled && button.IsVisible ? button : null;
        }

        /// <summary>
        /// Dwell on a button presses it after MouseDownDelay, releases and clicks it after
        /// MouseUpDelay, and presses again after RepeatMouseDownDelay while the gaze stays.
        /// </summary>
        private void Dwell(ButtonBase button)
        {
            var now = DateTime.Now;
            // A new target, including none, restarts the dwell: the old one gets a mouse up
            // without a click, and the clock starts at this sample.
            if (button != _target)
            {
                Release(false);
                _target = button;
                // Timing for each button: the callback's answer, else the constructor's
                // parameters, else QuickClickParameters.
                _targetParameters = button == null ? null
                    : _interruptionCallback?.Invoke(button) ?? _gazeClickParameters ?? QuickClickParameters;
                _state = DwellState.Waiting;
                _stateSince = now;
                return;
            }
            if (button == null)
                return;
            // Time is checked only when a sample arrives, so each step happens on the first sample
            // at or after its delay.
            var elapsed = (now - _stateSince).TotalMilliseconds;
            switch (_state)
            {
                // With the quick timing and the gaze arriving at 0 ms: press at 50 ms, mouse up
                // and click at 100 ms, press again at 200 ms, and so on while the gaze stays.
                case DwellState.Waiting when elapsed >= _targetParameters.MouseDownDelay:
                case DwellState.Released when elapsed >= _targetParameters.RepeatMouseDownDelay:
                    Raise(button, UIElement.PreviewMouseLeftButtonDownEvent);
                    _state = DwellState.Pressed;
                    _stateSince = now;
                    break;
                case DwellState.Pressed when elapsed >= _targetParameters.MouseUpDelay:
                    // Release already sets Released; the lines below restart the clock for the
                    // repeat delay.
                    Release(true);
                    _state = DwellState.Released;
                    _stateSince = now;
                    break;
            }
        }

        /// <summary>
        /// Releases a pressed target: mouse up, and the click when the dwell completed it.
        /// </summary>
        private void Release(bool click)
        {
            var button = _target;
            // Only a pressed target gets a mouse up, so a call while Waiting or Released, or a
            // second call, does nothing.
            if (button == null || _state != DwellState.Pressed)
                return;
            _state = DwellState.Released;
            Raise(button, UIElement.PreviewMouseLeftButtonUpEvent);
            if (click)
                Click(button);
        }

        private static void Raise(ButtonBase button, RoutedEvent routedEvent)
        {
            // A synthetic left-button event from the primary mouse, raised only on the button
            // itself.
            button.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = routedEvent });
        }

        /// <summary>
        /// Clicks as a user would: invokes a button, toggles a toggle button, selects a radio button.
        /// </summary>
        private static void Click(ButtonBase button)
        {
            var peer = UIElementAutomationPeer.CreatePeerForElement(button);
            // Selection is tried before toggle, so a radio button is selected rather than toggled;
            // a peer with none of the three patterns is not clicked.
            if (peer?.GetPattern(PatternInterface.Invoke) is IInvokeProvider invoke)
                invoke.Invoke();
            else if (peer?.GetPattern(PatternInterface.SelectionItem) is ISelectionItemProvider select)
                select.Select();
            else if (peer?.GetPattern(PatternInterface.Toggle) is IToggleProvider toggle)
                toggle.Toggle();
        }

        private static FrameworkElement MakeIndicator(GazeDot gazeDot)
        {
            switch (gazeDot)
            {
                case GazeDot.Ball:
                    // Ball: a 60-unit orange ring over a fill with alpha 0x60, about 38% opaque,
                    // so the content under it stays visible.
                    return new Ellipse { Width = 60, Height = 60, Fill = new SolidColorBrush(Color.FromArgb(0x60, 0xFF, 0xA5, 0x00)), Stroke = Brushes.Orange, StrokeThickness = 2 };
                case GazeDot.Large:
                    return new Ellipse { Width = 30, Height = 30, Fill = Brushes.Orange };
                case GazeDot.Small:
                    return new Ellipse { Width = 12, Height = 12, Fill = Brushes.Orange };
                // Off, and any other value, gives no child.
                default:
                    return null;
            }
        }
    }
}
