/*
 * Runs the drive screen. On load it picks a drive from the command line, builds the button grid
 * and camera from saved settings, starts a gaze pointer and connects. Pressing a drive button
 * sends the matching command through Execute. When the button is let go, Release decides from the
 * drive mode whether to send Stop. _state records the last command, so only the button that set it
 * can stop it. Build fills _settings and _driveMode, which GazeClickParametersFor, the button
 * handlers and the metrics handler all read, so Build has to run before any of them.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NLog;
using DalraNo.AbilityDrive.Enums;
using DalraNo.Camera;
using DalraNo.GazeControls;
using DalraNo.GazeInput.Windows;
using DalraNo.GazePointer;
using DalraNo.IDrive;
using DalraNo.IDrive.Enums;
using DalraNo.Localization;

namespace DalraNo.AbilityDrive
{
    /// <summary>
    /// The full-screen drive screen: drive buttons over the camera, a status line, and the
    /// settings button.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Parameters under which gaze never presses a button.
        /// </summary>
        private static readonly GazeClickParameters NoGazeClick = new GazeClickParameters
        {
            MouseDownDelay = uint.MaxValue,
            MouseUpDelay = uint.MaxValue,
            RepeatMouseDownDelay = uint.MaxValue
        };

        /// <summary>
        /// A drive button held by gaze: pressed as quickly as by GazeDelay, and released only when
        /// the gaze leaves it.
        /// </summary>
        private static readonly GazeClickParameters HoldGazeClick = new GazeClickParameters
        {
            MouseDownDelay = 50,
            MouseUpDelay = uint.MaxValue,
            RepeatMouseDownDelay = 100
        };

        /// <summary>
        /// Set in Loaded and set back to null in Closing. Execute and the handlers test it for
        /// null, so input that arrives after closing sends nothing.
        /// </summary>
        internal IDrive.IDrive _drive;
        private Settings _settings;
        private GazePointer.GazePointer _gp;
        private DriveMode _driveMode;
        /// <summary>
        /// The last command sent, starting at Stop. Release compares against it to decide whether a
        /// lift should stop the drive.
        /// </summary>
        private DriveState _state = DriveState.Stop;
        /// <summary>
        /// Set by Closing, so the settings click handler does not call Close again if its dialog
        /// ends while the window is already shutting down.
        /// </summary>
        private bool _closing;

        public MainWindow()
        {
            InitializeComponent();
            GazeDelay.SetGazeSlow(ModeButton, true);
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (Reliability.DebugMode.Debug)
                Integration.Debugger.ManageWindow(this);
            GazeAware.SetGazeAware(this);
            DriveStatusText.Text = Localization.Resources.StatusStarting;

            // The drive is chosen before any of its events are subscribed, so every handler below
            // attaches to the drive actually used.
            _drive = ChooseDrive();
            // The model is awaited, then the status change is posted through the dispatcher, so
            // the text is written on the UI thread whatever thread raises the event.
            _drive.ConnectionOpened += async (s, a) =>
            {
                var model = await _drive.Model;
                _ = Dispatcher.BeginInvoke(new Action(() => DriveStatusText.Text = Localization.Resources.StatusConnectedTo + model));
            };
            _drive.ConnectionClosed += (s, a) =>
                Dispatcher.BeginInvoke(new Action(() => DriveStatusText.Text = Localization.Resources.StatusNotConnected));
            _drive.CommunicationsError += (s, ex) => Logger.Warn(ex, "Drive communications error");

            // Build must come before the metrics handler and the pointer, because both read
            // _settings and the pointer takes its first GazeDot from it. Build's own _gp update is
            // skipped here because _gp is still null.
            Build();
            // Sent once, when the pointer's first tracker search has answered (on a pool thread).
            EventHandler submit = null;
            submit = (s, a) =>
            {
                // The handler removes itself from both events before submitting, so whichever
                // event fires first submits the metrics, and later events find no handler.
                GazeInput.GazeDeviceDetector.DeviceAdded -= submit;
                GazeInput.GazeDeviceDetector.DeviceUnavailable -= submit;
                App.SubmitADMetrics(((GazeInput.IGazeDevice)s).Information, DeviceInformation.DeviceModel, _settings.DriveLayout, _settings.ShowMode);
            };
            GazeInput.GazeDeviceDetector.DeviceAdded += submit;
            GazeInput.GazeDeviceDetector.DeviceUnavailable += submit;
            // GazeClickParametersFor is passed as the lookup that gives each element its click
            // timing.
            _gp = new GazePointer.GazePointer(this, null, GazeClickParametersFor, _settings.GazeDot);
            // Awaited last, so the screen is fully laid out before the connection attempt starts.
            await Connect();
        }

        private async Task Connect()
        {
            DriveStatusText.Text = Localization.Resources.StatusConnecting;
            // On success the text stays at Connecting until the ConnectionOpened handler replaces
            // it with the model name.
            if (!await _drive.Initialize())
                DriveStatusText.Text = Localization.Resources.StatusNotConnected;
        }

        /// <summary>
        /// The ADT unless an argument names another drive's model, as "debug" turns on debug mode.
        /// </summary>
        private static IDrive.IDrive ChooseDrive()
        {
            var args = Environment.GetCommandLineArgs();
            var others = new IDrive.IDrive[] { new ADWTDrive(), new PianoDrive(), new NullDrive() };
            // Each candidate's Model is read synchronously through Result and compared
            // case-insensitively with every argument. For example, an argument equal to
            // PianoDrive's model picks the PianoDrive.
            var chosen = others.FirstOrDefault(d => args.Contains(d.Model.Result, StringComparer.CurrentCultureIgnoreCase));
            // Every unchosen candidate is disposed; with no match, that is all three.
            foreach (var other in others.Where(d => d != chosen))
                other.Dispose();
            Logger.Info($"Drive {(chosen == null ? "ADT" : chosen.Model.Result)}");
            // With no match, a new WChr1Drive is created in place of the disposed candidates.
            return chosen ?? new WChr1Drive();
        }

        /// <summary>
        /// Reads the settings and lays out the screen by them.
        /// </summary>
        private void Build()
        {
            _settings = Settings.Load();

            // With the ADT the board holds or releases commands itself; other drives take the
            // user's mode, and ADT's place goes to momentary.
            var mode = _drive is WChr1Drive ? DriveMode.ADT
                : _settings.DriveMode == DriveMode.ADT ? DriveMode.Momentary : _settings.DriveMode;
            // The corrected mode is written back only when it differs. For example, a saved ADT
            // mode with a PianoDrive becomes Momentary and is saved.
            if (mode != _settings.DriveMode)
            {
                _settings.DriveMode = mode;
                _settings.Save();
            }
            _driveMode = mode;
            ActionText.Text = Localization.Resources.ActionIdle;

            BuildDriveButtons();
            // Any ShowMode other than Visible collapses the button, so Hidden behaves like
            // Collapsed here.
            ModeButton.Visibility = _settings.ShowMode == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;

            // With touch-only activation the settings button loses its slow gaze setting and the
            // warning shows. GazeClickParametersFor separately stops gaze from pressing it at all.
            var touchOnly = _settings.SettingsButtonActivation == SettingsButtonActivation.TouchOnly;
            GazeDelay.SetGazeSlow(SettingsButton, !touchOnly);
            TouchOnlyWarning.Visibility = touchOnly ? Visibility.Visible : Visibility.Collapsed;

            // Null only on the first Build from Loaded. Builds after the settings dialog pass the
            // new dot style on to the running pointer.
            if (_gp != null)
                _gp.GazeDot = _settings.GazeDot;

            StartCamera();
        }

        private GazeClickParameters GazeClickParametersFor(FrameworkElement element)
        {
            if (element == SettingsButton && _settings.SettingsButtonActivation == SettingsButtonActivation.TouchOnly)
                return NoGazeClick;
            // Drive buttons carry their DriveState in Tag. In Momentary and Semi_Latched modes
            // they get the hold parameters. Under ADT or Hidden they fall through to the element's
            // ordinary GazeDelay parameters.
            if (element.Tag is DriveState && (_driveMode == DriveMode.Momentary || _driveMode == DriveMode.Semi_Latched))
                return HoldGazeClick;
            return GazeDelay.GetGazeClickParameters(element);
        }

        /// <summary>
        /// Starts on a free canvas: the camera was detached before the settings window opened.
        /// </summary>
        private void StartCamera()
        {
            CameraStatusText.Text = "";
            // A Peds3 layout with PedsNoCamera leaves the canvas empty and the status blank.
            if (_settings.DriveLayout == DriveLayout.Peds3 && _settings.PedsNoCamera)
                return;
            // An index past the camera list is skipped with no message. For example, index 1 with
            // one camera gives 1 <= 1 and returns.
            if (Cameras.List.Length <= _settings.CameraIndex)
                return;
            var camera = new CameraView(_settings.CameraIndex);
            // Failures after playback starts arrive through Error, and a failure to start arrives
            // as Play returning false. Both show the same status.
            camera.Error += (s, e) => CameraStatusText.Text = Localization.Resources.StatusUnableStartCamera;
            if (!camera.Play(CameraCanvas))
                CameraStatusText.Text = Localization.Resources.StatusUnableStartCamera;
        }

        private void BuildDriveButtons()
        {
            // Clearing the children and definitions first lets Build run again after the settings
            // dialog without stacking old buttons.
            DriveGrid.Children.Clear();
            DriveGrid.RowDefinitions.Clear();
            DriveGrid.ColumnDefinitions.Clear();
            // Visibility.Hidden keeps the grid's layout space while hiding its buttons.
            DriveGrid.Visibility = _driveMode == DriveMode.Hidden ? Visibility.Hidden : Visibility.Visible;
            // The grid is always 3×3, and layouts that fill fewer cells leave the rest empty. For
            // example, Low6 uses rows 1 and 2 and leaves the top row blank.
            for (var i = 0; i < 3; i++)
            {
                DriveGrid.RowDefinitions.Add(new RowDefinition());
                DriveGrid.ColumnDefinitions.Add(new ColumnDefinition());
            }

            var forwardRow = new[] { DriveState.ForwardLeft, DriveState.Forward, DriveState.ForwardRight };
            var turnRow = new[] { DriveState.Left, DriveState.Stop, DriveState.Right };
            var reverseRow = new[] { DriveState.ReverseLeft, DriveState.Reverse, DriveState.ReverseRight };
            // A layout not listed in this switch adds no buttons.
            switch (_settings.DriveLayout)
            {
                case DriveLayout.TopForward9:
                    AddRow(0, forwardRow);
                    AddRow(1, turnRow);
                    AddRow(2, reverseRow);
                    break;
                case DriveLayout.TopStop9:
                    AddRow(0, turnRow);
                    AddRow(1, forwardRow);
                    AddRow(2, reverseRow);
                    break;
                case DriveLayout.Low6:
                    AddRow(1, forwardRow);
                    AddRow(2, turnRow);
                    break;
                case DriveLayout.Peds3:
                    // Trimmed as the settings preview trims it.
                    var turns = _settings.PedsLayout != PedsLayout.Forward;
                    var forward = _settings.PedsLayout != PedsLayout.RightLeft;
                    if (_settings.PedsLayout == PedsLayout.ForwardRightLeft)
                        AddButton(0, 1, DriveState.Stop, Localization.Resources.ActionPaused);
                    if (turns) AddButton(2, 0, DriveState.Left);
                    if (forward) AddButton(2, 1, DriveState.Forward);
                    if (turns) AddButton(2, 2, DriveState.Right);
                    break;
            }
        }

        private void AddRow(int row, DriveState[] states)
        {
            for (var column = 0; column < states.Length; column++)
                AddButton(row, column, states[column]);
        }

        private void AddButton(int row, int column, DriveState state, string label = null)
        {
            // Contrast sets the alpha of the white background. High is 0xFF (opaque) with black
            // text. Medium is 0x99 and any other value 0x44, both with white text.
            var alpha = _settings.DriveButtonContrast == DriveButtonContrast.High ? (byte)0xFF
                : _settings.DriveButtonContrast == DriveButtonContrast.Medium ? (byte)0x99 : (byte)0x44;
            var button = new Button
            {
                Content = new TextBlock { Text = label ?? state.GetDisplayName(), FontSize = 28, TextWrapping = TextWrapping.Wrap },
                Tag = state,
                Margin = new Thickness(8),
                Background = new SolidColorBrush(Color.FromArgb(alpha, 0xFF, 0xFF, 0xFF)),
                Foreground = _settings.DriveButtonContrast == DriveButtonContrast.High ? Brushes.Black : Brushes.White,
            };
            // Small buttons get a fixed 180×140 size. Otherwise they stretch to fill their cell,
            // less the 8-unit margin.
            if (_settings.DriveButtonSize == DriveButtonSize.Small)
            {
                button.Width = 180;
                button.Height = 140;
            }
            // A held touch is a mouse-down at once, not when it lifts.
            Stylus.SetIsPressAndHoldEnabled(button, false);
            // The preview events fire on press and on lift, so a press commands the drive at once
            // and a lift asks Release whether to stop.
            button.PreviewMouseLeftButtonDown += (s, e) => Execute(state);
            button.PreviewMouseLeftButtonUp += (s, e) => Release(state);
            // Leaving the button while the left button is still down counts as a release, so
            // sliding off a held button acts like lifting.
            button.MouseLeave += (s, e) => { if (Mouse.LeftButton == MouseButtonState.Pressed) Release(state); };
            Grid.SetRow(button, row);
            Grid.SetColumn(button, column);
            DriveGrid.Children.Add(button);
        }

        /// <summary>
        /// A drive button comes up: momentary commands stop; semi-latched keeps forward and
        /// reverse; the ADT board decides itself.
        /// </summary>
        private void Release(DriveState state)
        {
            // Only the button of the current command can release it. If Left's release arrives
            // while Forward is running, nothing happens. Stop never needs a release.
            if (state == DriveState.Stop || _state != state)
                return;
            // Momentary stops on any release. Semi_Latched stops turns but leaves Forward and
            // Reverse running. ADT and Hidden modes send nothing.
            if (_driveMode == DriveMode.Momentary
                || (_driveMode == DriveMode.Semi_Latched && state != DriveState.Forward && state != DriveState.Reverse))
                Execute(DriveState.Stop);
        }

        private void Execute(DriveState state, bool byUser = true)
        {
            // Null once the window has started closing.
            if (_drive == null)
                return;
            // A state not listed here sends no command but still becomes _state and updates the
            // action text.
            switch (state)
            {
                case DriveState.Stop: _drive.Stop(); break;
                case DriveState.Forward: _drive.Forward(); break;
                case DriveState.ForwardLeft: _drive.ForwardLeft(); break;
                case DriveState.ForwardRight: _drive.ForwardRight(); break;
                case DriveState.Left: _drive.Left(); break;
                case DriveState.Right: _drive.Right(); break;
                case DriveState.Reverse: _drive.Reverse(); break;
                case DriveState.ReverseLeft: _drive.ReverseLeft(); break;
                case DriveState.ReverseRight: _drive.ReverseRight(); break;
            }
            _state = state;
            // Stops the program forces (byUser false) are not counted as user actions.
            if (byUser)
                App.ActionTaken();
            ActionText.Text = state == DriveState.Stop ? Localization.Resources.ActionIdle : state.GetDisplayName();
        }

        private void ModeButton_Click(object sender, RoutedEventArgs e)
        {
            // The action is counted even when _drive is null.
            _drive?.Mode();
            App.ActionTaken();
        }

        private async void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The drive is stopped first, so nothing keeps running while the modal dialog covers
            // the drive buttons.
            Execute(DriveState.Stop, false);
            // The settings window previews every camera, this one included.
            CameraView.Detach(CameraCanvas);
            var settings = new SettingsWindow { Owner = this };
            // ShowDialog blocks until the dialog ends. True rebuilds everything from the saved
            // settings and reconnects only if the link is down. Any other result closes this
            // window, unless it is already closing.
            if (settings.ShowDialog() == true)
            {
                Build();
                if (_drive != null && !_drive.Connected)
                    await Connect();
            }
            else if (!_closing)
            {
                Close();
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            _closing = true;
            // Stop is attempted first. The finally block still disposes the drive, the pointer and
            // the camera if Stop throws.
            try
            {
                _drive?.Stop();
            }
            finally
            {
                _drive?.Dispose();
                _drive = null;
                _gp?.Dispose();
                _gp = null;
                CameraView.Detach(CameraCanvas);
            }
        }
    }
}
