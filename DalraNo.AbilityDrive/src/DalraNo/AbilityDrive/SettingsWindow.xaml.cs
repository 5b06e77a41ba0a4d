/*
 * Code-behind for a modal settings dialog that loads the saved settings, shows them on its
 * controls, and writes each change back into the same settings object as the user clicks. The
 * Loaded handler fills the controls, creates a gaze pointer for this window, starts preview feeds
 * for up to three cameras, and starts a five-second timer. Each timer tick runs SetStatus, which
 * rebuilds the status panel from the gaze device state, the drive version read from the owner
 * window, and a one-time update check. The owner window is disabled while this dialog is loaded
 * and enabled again on unload. The Exit, Close, Update and Support buttons all save the settings
 * before they leave.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using NLog;
using DalraNo.Localization;
using DalraNo.AbilityDrive.Enums;
using DalraNo.IDrive.Enums;
using DalraNo.Camera;
using DalraNo.GazeControls;
using DalraNo.GazePointer;
using GazeDot = DalraNo.GazePointer.Enums.GazeDot;
using DalraNo.GazeInput;
using DalraNo.Integration;
using DalraNo.Reliability;
using DalraNo.Telemetry;

namespace DalraNo.AbilityDrive
{
    /// <summary>
    /// The Application Settings Window. Open it from the Fullscreen Window
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Ticks every five seconds once loading has finished, and each tick calls SetStatus; it is
        /// stopped and unhooked in the Unloaded handler.
        /// </summary>
        private readonly DispatcherTimer _statusTimer = new DispatcherTimer();
        /// <summary>
        /// Loaded once in SettingsWindow_Loaded; every button handler edits this instance, and it
        /// is written out only by Exit_Click or Close_Click.
        /// </summary>
        private Settings _settings;
        /// <summary>
        /// Gaze pointer owned by this window, created on load and disposed on unload.
        /// </summary>
        private GazePointer.GazePointer _gp;
        /// <summary>
        /// Holds the last gaze pointer error until the next SetStatus shows it once and clears it.
        /// </summary>
        private string _statusError = null;
        private string _iDriveVersion = null;
        /// <summary>
        /// Stays null until the first SetStatus awaits the update check; after that the cached
        /// answer is reused on every tick.
        /// </summary>
        private Boolean? _updateAvailable = null;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public SettingsWindow()
        {
            InitializeComponent();
            Loaded += SettingsWindow_Loaded;
            Unloaded += SettingsWindow_Unloaded;
            // The error event is static, so this handler is removed again in
            // SettingsWindow_Unloaded; otherwise the static event would keep this window
            // reachable.
            GazePointer.GazePointer.Error += Gp_Error;
        }

        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Logger.Trace("SettingsWindow_Loaded");
            _settings = Settings.Load();
            if (Reliability.DebugMode.Debug)
            {
                Integration.Debugger.ManageWindow(this);
            }
            GazeAware.SetGazeAware(this);
            // Paired with the re-enable in SettingsWindow_Unloaded, so the owner takes no input
            // while this dialog is loaded.
            Owner.IsEnabled = false;  // Cannot do this through GazeAware

            // Radio buttons

            switch (_settings.DriveLayout)
            {
                // Only the radio button matching the saved layout is checked; a layout value not
                // listed here leaves all four unchecked.
                case DriveLayout.TopForward9:
                    TopForward9Layout.IsChecked = true;
                    break;
                case DriveLayout.Low6:
                    Low6Layout.IsChecked = true;
                    break;
                case DriveLayout.TopStop9:
                    TopStop9Layout.IsChecked = true;
                    break; 
                case DriveLayout.Peds3:
                    Peds3Layout.IsChecked = true;
                    break;
            }
            // Hides the parts of the pedestrian preview that the saved pedestrian layout does not
            // use; ForwardRightLeft keeps every part visible.
            switch (_settings.PedsLayout)
            {
                case PedsLayout.RightLeft:
                    Peds3Forward.Visibility = Visibility.Hidden;
                    Peds3Pause.Visibility = Visibility.Hidden;
                    break;
                case PedsLayout.Forward:
                    Peds3Left.Visibility = Visibility.Hidden;
                    Peds3Right.Visibility = Visibility.Hidden;
                    Peds3Pause.Visibility = Visibility.Hidden;
                    break;
                case PedsLayout.ForwardRightLeft:
                    break;
            }
            if (_settings.ShowMode == Visibility.Collapsed)
            {
                // The show-mode setting is kept to Visible or Hidden; ModeButton_Click toggles
                // only between those two values.
                _settings.ShowMode = Visibility.Hidden;
            }


            // Buttons on Settings Window

            ButtonDelayValue.Text = _settings.ButtonDelay.GetDisplayName();
            SettingsActivationValue.Text = _settings.SettingsButtonActivation.GetDisplayName();
            DriveButtonContrastValue.Text = _settings.DriveButtonContrast.GetDisplayName();
            DriveButtonSizeValue.Text = _settings.DriveButtonSize.GetDisplayName();
            DriveModeValue.Text = _settings.DriveMode.GetDisplayName();
            ShowModeButtonValue.Text = _settings.ShowMode.GetDisplayName();
            ShowGazeDotValue.Text = _settings.GazeDot.GetDisplayName();
            // The driving-mode button is shown only when the saved mode is not ADT; IncrementEnum
            // skips ADT, so it cannot be picked from this window.
            if (_settings.DriveMode != DriveMode.ADT)
            {
                DrivingMode.Visibility = Visibility.Visible;
            }
            // ShowMode can no longer be Collapsed after the coercion above, so this test passes
            // here.
            if (_settings.ShowMode != Visibility.Collapsed)
            {
                ShowMode.Visibility = Visibility.Visible;
            }

            // Gaze Stuff

            _gp = new GazePointer.GazePointer(
                parentWindow: this,
                gazeClickParameters: null,
                interruptionCallback: GazeDelay.GetGazeClickParameters,
                gazeIndicator: _settings.GazeDot
                );
            // The glasses-mode toggle is offered only when the active gaze device type is the Alea
            // tracker.
            if (GazePointer.GazePointer.GazeDeviceType != null && GazePointer.GazePointer.GazeDeviceType == typeof(GazeInput.Alea.Alea))
            {
                GlassesModeButtonValue.Text = GazePointer.GazePointer.GlassesMode
                    ? DalraNo.Localization.Resources.SettingsGlassesModeOn
                    : DalraNo.Localization.Resources.SettingsGlassesModeOff;
                GlassesMode.Visibility = Visibility.Visible;
            }
            // Queued on the dispatcher, so the first status pass runs after this handler returns
            // instead of waiting five seconds for the first timer tick.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SetStatus(this, null);
            }));

            // Cameras

            DirectShowLib.DsDevice[] cameraList = Cameras.List;
            // One preview is started for each detected camera, up to three. A camera's button is
            // enabled and shown only when its view raises Attached, and it is checked if it
            // matches the saved camera index.
            if (cameraList.Length > 0)
            {
                var camera0 = new CameraView(0);
                camera0.Attached += (obj, ea) =>
                {
                    CameraButton0.IsEnabled = true;
                    CameraButton0.Visibility = Visibility.Visible;
                    if (_settings.CameraIndex == 0)
                    {
                        CameraButton0.IsChecked = true;
                    }
                };
                camera0.Play(CameraCanvas0);
            }
            if (cameraList.Length > 1)
            {
                var camera1 = new CameraView(1);
                camera1.Attached += (obj, ea) =>
                {
                    CameraButton1.IsEnabled = true;
                    CameraButton1.Visibility = Visibility.Visible;
                    if (_settings.CameraIndex == 1)
                    {
                        CameraButton1.IsChecked = true;
                    }
                };
                camera1.Play(CameraCanvas1);
            }
            if (cameraList.Length > 2)
            {
                var camera2 = new CameraView(2);
                camera2.Attached += (obj, ea) =>
                {
                    CameraButton2.IsEnabled = true;
                    CameraButton2.Visibility = Visibility.Visible;
                    if (_settings.CameraIndex == 2)
                    {
                        CameraButton2.IsChecked = true;
                    }
                };
                camera2.Play(CameraCanvas2);
            }

            // Start after loading

            _statusTimer.Tick += SetStatus;
            _statusTimer.Interval = TimeSpan.FromSeconds(5);
            _statusTimer.Start();
        }

        /// <summary>
        /// Only stores the message; it appears on the next SetStatus pass and is then discarded.
        /// </summary>
        private void Gp_Error(object sender, MessageEventArgs mea)
        {
            _statusError = mea.Message;
        }

        /// <summary>
        /// Runs once after load and then on every timer tick. Because the method is async void, a
        /// tick can start while an earlier pass is still awaiting. The panel is cleared and rebuilt
        /// on each pass.
        /// </summary>
        private async void SetStatus(object sender, EventArgs e)
        {
            if (!_updateAvailable.HasValue)
            {
                // The update check runs only on the first pass, so a slow or repeated check is not
                // done every five seconds.
                _updateAvailable = await App.UpdateAvailable();
            }

            try
            {
                // The version comes from the owner's drive only when the owner is a MainWindow
                // with a drive. Otherwise version is null and the "no ADT detected" error is shown
                // below.
                var version = (Owner as MainWindow)?._drive?.Version;
                // If awaiting the version is cancelled, the catch below keeps the previous
                // _iDriveVersion, so the last known version stays on screen.
                _iDriveVersion = (version != null) ? await version : null;
            }
            catch (OperationCanceledException)
            {
                
            }

            StatusMessages.Children.Clear();
            if (_statusError != null)
            {
                StatusMessages.Children.Add(UIHelpers.ErrorMessage(_statusError));
                _statusError = null;
            }
            // Tracking shows the device information plus the eye status, which is a warning unless
            // two eyes are detected. Any other state except NotAvailable shows the device
            // information and the state together as a warning. NotAvailable shows the device
            // information alone, or an empty warning when it is null.
            if (GazePointer.GazePointer.DeviceStatus == DeviceStatus.Tracking)
            {
                StatusMessages.Children.Add(UIHelpers.StatusMessage(GazePointer.GazePointer.DeviceInformation));
                if (GazePointer.GazePointer.EyeDetectionStatus == EyeDetectionStatus.TwoEyes)
                    StatusMessages.Children.Add(UIHelpers.StatusMessage(GazePointer.GazePointer.EyeDetectionStatus.GetDisplayName()));
                else
                    StatusMessages.Children.Add(UIHelpers.WarningMessage(GazePointer.GazePointer.EyeDetectionStatus.GetDisplayName()));
            }
            else if (GazePointer.GazePointer.DeviceStatus != DeviceStatus.NotAvailable)
            {
                StatusMessages.Children.Add(UIHelpers.WarningMessage($"{GazePointer.GazePointer.DeviceInformation} {GazePointer.GazePointer.DeviceStatus}"));
            }
            else
            {
                StatusMessages.Children.Add(UIHelpers.WarningMessage(GazePointer.GazePointer.DeviceInformation ?? ""));
            }

            if (!string.IsNullOrEmpty(_iDriveVersion)) {
                StatusMessages.Children.Add(UIHelpers.StatusMessage(_iDriveVersion));
            } else {
                StatusMessages.Children.Add(UIHelpers.ErrorMessage(DalraNo.Localization.Resources.SettingsStatusNoADTDetected));
            }

            // The value is always set by this point, because the first pass awaited it above.
            if (_updateAvailable.Value)
            {
                // Once an update is reported, the update button is revealed and nothing in this
                // window hides it again.
                StatusMessages.Children.Add(UIHelpers.WarningMessage(AppInfo.ComputerName + " " + AppInfo.Name + " " + AppInfo.Version + " " + DalraNo.Localization.Resources.SettingsStatusUpdateAvailable));
                UpdateButton.IsEnabled = true;
                UpdateButton.Visibility = Visibility.Visible;
            }
            else
            {
                StatusMessages.Children.Add(UIHelpers.StatusMessage(AppInfo.ComputerName + " " +  AppInfo.Name + " " + AppInfo.Version));
            }

        }

        private void SettingsWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            Logger.Trace("SettingsWindow_Unloaded");
            // Stops the timer and removes its handler so no status pass runs against an unloaded
            // window.
            _statusTimer.Stop();
            _statusTimer.Tick -= SetStatus;
            _statusTimer.IsEnabled = false;
            GazePointer.GazePointer.Error -= Gp_Error;
            _gp?.Dispose();
            // Re-enables the owner that SettingsWindow_Loaded disabled.
            Owner.IsEnabled = true; // Cannot do this through GazeAware
        }

        // Buttons

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Logger.Trace("Exit_Click");
            // Saves first, so the settings are stored even if closing this dialog or the main
            // window fails below.
            _settings.Save();

            // Gracefully shut down cameras.
            CameraView.Detach(CameraCanvas0);
            // Each canvas is detached whether or not a camera was started on it.
            CameraView.Detach(CameraCanvas1);
            CameraView.Detach(CameraCanvas2);

            // Settings are always opened from MainWindow, so set its DialogResult to false.
            // Exceptions: Canceling MainWindow loading
            try
            {
                // Setting DialogResult throws InvalidOperationException when the window was not
                // shown as a dialog; that case is ignored and the window is closed anyway.
                try
                {
                    // ReSharper disable once HeuristicUnreachableCode
                    if (this != null) DialogResult = false;
                }
                catch (InvalidOperationException)
                {}
                // ReSharper disable once HeuristicUnreachableCode
                if (this != null) Close();
            }
            catch (NullReferenceException)
            {}
            try
            {
                // After this dialog closes, the application's main window is closed too, so Exit
                // leaves the program rather than returning to it.
                Application.Current.MainWindow?.Close();
            }
            catch (NullReferenceException)
            {}
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Logger.Trace("Close_Click");
            _settings.Save();

            // With the restart override, a new copy of the current executable is started and then
            // the Exit path runs, so the running instance shuts down. Exit_Click saves the
            // settings a second time and detaches the cameras itself.
            if (Integration.SurfacePro.RestartOverride)
            {
                try
                {
                    var currentProcess = Process.GetCurrentProcess();
                    Logger.Debug("Restarting " + currentProcess.ProcessName + " due to SurfacePro.RestartOverride");
                    // A failed start is only logged; the exit below still happens, so the
                    // application can close without relaunching.
                    Process.Start(currentProcess.MainModule.FileName);
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Start Failed: {ex.Message}");
                }

                Exit_Click(sender, e);
                return;
            }
            else
            {
                // Gracefully shut down cameras.
                CameraView.Detach(CameraCanvas0);
                CameraView.Detach(CameraCanvas1);
                CameraView.Detach(CameraCanvas2);
            }

            // Settings are always opened from MainWindow, so set its DialogResult to true (hide).
            // Exception: Canceling MainWindow loading
            try
            {
                // A true result returns control to the owner and leaves the application running,
                // unlike the false result set by Exit_Click.
                DialogResult = true;
            }
            catch (InvalidOperationException)
            { }
            Close();
        }

        private async void Calibrate_Click(object sender, RoutedEventArgs e)
        {
            Logger.Debug("Calibrate Click");
            // The button stays disabled while recalibration is awaited, so a second click cannot
            // start another run at the same time.
            CalibrateButton.IsEnabled = false;
            var success = await _gp.LaunchRecalibration();
            if (!success)
            {
                // Failure shows a warning owned by this window and re-enables the button so the
                // user can try again.
                MessageBox.Show(this, DalraNo.Localization.Resources.SettingsPleaseCalibrate,DalraNo.Localization.Resources.SettingsUnableToCalibrate, MessageBoxButton.OK, MessageBoxImage.Warning);
                CalibrateButton.IsEnabled = true;
            }
            else
            {
                CalibrateButton.IsEnabled = true;   
                // After success the button is moved to its "Inactive" visual state.
                VisualStateManager.GoToState(CalibrateButton, "Inactive", false);
            }
        }

        private void Camera0_Checked(object sender, RoutedEventArgs e)
        {
            _settings.CameraIndex = 0;
        }

        private void Camera1_Checked(object sender, RoutedEventArgs e)
        {
            _settings.CameraIndex = 1;
        }

        private void Camera2_Checked(object sender, RoutedEventArgs e)
        {
            _settings.CameraIndex = 2;
        }
        private void TopForward9Layout_Checked(object sender, RoutedEventArgs e)
        {
            _settings.DriveLayout = DriveLayout.TopForward9;
        }

        private void Low6Layout_Checked(object sender, RoutedEventArgs e)
        {
            _settings.DriveLayout = DriveLayout.Low6;
        }

         private void TopStop9Layout_Checked(object sender, RoutedEventArgs e)
        {
            _settings.DriveLayout = DriveLayout.TopStop9;
        }

        private void Peds3Layout_Checked(object sender, RoutedEventArgs e)
        {
            _settings.DriveLayout = DriveLayout.Peds3;
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            Logger.Trace("Update_Click");
            // Opens the update page through the shell and then quits through the Exit path. The
            // settings are saved there.
            Process.Start("https://vendor.example/ad/setup");
            
            Exit_Click(sender, e);
        }

        /// <summary>
        /// Returns the next declared value of any enum, wrapping from the largest numeric value
        /// back to the smallest. For example, with values 0, 1 and 2, the current value 2 becomes
        /// 3, which is above the maximum, so the result is 0.
        /// </summary>
        private TEnum IncrementEnum<TEnum>(TEnum current) where TEnum : Enum
        {
            int max = typeof(TEnum).GetEnumValues().Cast<int>().Max();
            int min = typeof(TEnum).GetEnumValues().Cast<int>().Min();
            // Reads the current value as a number by converting it to its underlying type code,
            // then steps it by one.
            int next = (int)Convert.ChangeType(current, current.GetTypeCode());
            next++;
            if (next > max)
            {
                next = min;
            }
            var result = (TEnum)(object)next;
            // Any value whose display name equals that of DriveMode.ADT is skipped by recursing
            // once more. This check runs for every enum type passed in, not only DriveMode.
            if (result.GetDisplayName() == DriveMode.ADT.GetDisplayName())
            {
                result = IncrementEnum(result);
            }

            return result;
        }

        private void SettingsActivation_Click(object sender, RoutedEventArgs e)
        {
            var current = _settings.SettingsButtonActivation;
            var next = IncrementEnum(current);
            SettingsActivationValue.Text = next.GetDisplayName();
            _settings.SettingsButtonActivation = next;
        }

        private void ButtonDelay_Click(object sender, RoutedEventArgs e)
        {
            var current = _settings.ButtonDelay;
            var next = IncrementEnum(current);
            ButtonDelayValue.Text = next.GetDisplayName();
            _settings.ButtonDelay = next;
            // The numeric value of the chosen delay enum is passed as whole seconds, so the new
            // delay applies to gaze clicks at once and not only after saving.
            GazeDelay.SetDelayedClickSeconds = (uint)_settings.ButtonDelay;
        }

        private void DriveButtonContrast_Click(object sender, RoutedEventArgs e)
        {
            var current = _settings.DriveButtonContrast;
            var next = IncrementEnum(current);
            DriveButtonContrastValue.Text = next.GetDisplayName();
            _settings.DriveButtonContrast = next;
        }

        private void DriveButtonSize_Click(object sender, RoutedEventArgs e)
        {
            var current = _settings.DriveButtonSize;
            var next = IncrementEnum(current);
            DriveButtonSizeValue.Text = next.GetDisplayName();
            _settings.DriveButtonSize = next;
        }
        private void DrivingMode_Click(object sender, RoutedEventArgs e)
        {
            var current = _settings.DriveMode;
            var next = IncrementEnum(current);
            DriveModeValue.Text = next.GetDisplayName();
            _settings.DriveMode = next;
        }

        /// <summary>
        /// Toggles only between Visible and Hidden; the Collapsed value is never produced here.
        /// </summary>
        private void ModeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_settings.ShowMode == Visibility.Visible)
            {
                _settings.ShowMode = Visibility.Hidden;
            }
            else
            {
                _settings.ShowMode = Visibility.Visible;
            }
            ShowModeButtonValue.Text = _settings.ShowMode.GetDisplayName();
        }

        private void GlassesButton_Click(object sender, RoutedEventArgs e)
        {
            // Glasses mode is a static gaze pointer setting and is changed at once; it is not
            // stored in _settings.
            GazePointer.GazePointer.GlassesMode = !GazePointer.GazePointer.GlassesMode;
            GlassesModeButtonValue.Text = GazePointer.GazePointer.GlassesMode
                ? DalraNo.Localization.Resources.SettingsGlassesModeOn
                : DalraNo.Localization.Resources.SettingsGlassesModeOff;
        }

        private void GazeDot_Click(object sender, RoutedEventArgs e)
        {
            var current = _settings.GazeDot;
            var next = IncrementEnum(current);
            _settings.GazeDot = next;
            // The new dot style is pushed to this window's live pointer, so the change shows at
            // once.
            _gp.GazeDot = _settings.GazeDot;
            ShowGazeDotValue.Text = _settings.GazeDot.GetDisplayName();
        }

        private void Support_Click(object sender, RoutedEventArgs e)
        {
            Logger.Trace("Support_Click");
            // Opens the support page through the shell, then saves and quits through the Exit
            // path.
            Process.Start("https://vendor.example/support");

            Exit_Click(sender, e);
        }

    }
}
