using Microsoft.Shell;
using Microsoft.Win32;

using NLog;
using NLog.Targets;
using NLog.Config;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using DalraNo.AbilityDrive.Enums;
using DalraNo.AbilityDrive.Messages;

using DalraNo.Camera;

using DalraNo.GazeInput.Metrics;
using DalraNo.GazeInput.Windows;
using DalraNo.GazePointer;


using DalraNo.Integration;

using DalraNo.Location;

using DalraNo.Reliability;

using DalraNo.Telemetry;



namespace DalraNo.AbilityDrive {
	/// <summary>
	///     Interaction logic for App.xaml
	/// </summary>
	public partial class App : ISingleInstanceApp {
		private const string IDENTITY_MUTEX_ID = "{35BBF621-4276-48A8-AEEB-71011A44C477}";
		private const Int32 PREVIOUS_EXIT_WAIT_MS = 20000;
		const Int32 PREVIOUS_EXIT_CHECK_INTERVAL = 500;

		private const string CURRENT_VERSION_URL
			= "https://updates.example/api/v1/siteproperty/ability_drive_current";

		private static DateTime _apmStartTime = DateTime.Now;
		private static Logger Logger;

		private static Timer _perfMetricsTimer;
		private static int _metricsDelay = 27;
		//https://learn.microsoft.com/en-us/dotnet/framework/performance/entry-to-exit-telemetry-in-performance-counters
		private static System.Diagnostics.PerformanceCounter _cpuCounter;
		private static System.Diagnostics.PerformanceCounter _ramCounter;

		//using an int changed through Interlocked to track the number of inputs and process to calculate APM
		public static void ActionTaken() => Interlocked.Increment(ref _actionTaken);
		private static int _actionTaken;

		static double CalculateAPM() {
			// Actions per minute since the previous call: 15 actions over 10 seconds gives 60 * 15
			// / 10 = 90. The count and start time are reset together, so each call covers only the
			// interval since the one before.
			//read and reset the counter at once, then the timestamp
			var apm = (60 * Interlocked.Exchange(ref _actionTaken, 0)) / (DateTime.Now - _apmStartTime).TotalSeconds;
			_apmStartTime = DateTime.Now;

			return apm;
		}
		#region ISingleInstanceApp
		//For Microsoft.Shell.InstanceApp SingleInstance
		public bool SignalExternalCommandLineArgs(IList<string> args) {
			// Accepts every forwarded argument list without acting on it.
			return true;
		}
		#endregion ISingleInstanceApp

		/// <summary>
		/// Any download or parse failure is reported as no update being available.
		/// </summary>
		public static async Task<bool> UpdateAvailable() {
			Version latestVersion;
			Version thisVersion;

			using (WebClient wc = new WebClient()) {
				try {
					var latestVersionString = await wc.DownloadStringTaskAsync(CURRENT_VERSION_URL);
					// Version.Parse needs two to four numeric parts, otherwise it throws into the
					// catch.
					latestVersion = Version.Parse(latestVersionString); //expected format: 2110.0.1.0
					thisVersion = Assembly.GetEntryAssembly().GetName().Version;

					return thisVersion < latestVersion;
				} catch {
					return false;
				}
			}
		}
		
		[STAThread] public static void Main() {

			// Waits up to 40 x 500 ms = 20 seconds for an earlier copy to release the mutex before
			// trying to become the first instance.
			for(int counter = 0; counter < PREVIOUS_EXIT_WAIT_MS / PREVIOUS_EXIT_CHECK_INTERVAL; counter++) {
				if (!SingleInstance<App>.Running(IDENTITY_MUTEX_ID)) break;

  // If the previous issue is gone (Exited), take the previous
				Thread.Sleep(PREVIOUS_EXIT_CHECK_INTERVAL);
			}

			// Now, if the previous process didn't exited properly, ask it to open its main window and close the new one.
			if (SingleInstance<App>.InitializeAsFirstInstance(IDENTITY_MUTEX_ID)) {
				SplashScreen splash = new SplashScreen("Media/Melrara%20Technologies.jpg");
				splash.Show(true);
				// The actual application
				App app = new App();

				// Hooked before logging is set up so that failures during the rest of start-up are
				// caught.
				CrashHandler.Hook(app);

				var gazeDeviceInfo = Tobii.Description;

				Logger = LogManager.GetCurrentClassLogger();
				Logging.Initialize(DebugMode.Debug, gazeDeviceInfo);
				Watcher.Collect();

				//catches unfiltered exceptions and hangs and reports them as needed
				StaleHandler.Hook(app);

				Logger.Info($"{AppInfo.Name} {AppInfo.Version} starting" + (DebugMode.Debug ? " in debug mode" : ""));

				// Removal of old installs runs off the UI thread, so start-up does not wait for
				// it, and nothing observes its failures.
				Task.Run(() => {
					OldInstallations.Remove2205();
					OldInstallations.Remove2206();
					OldInstallations.Remove2209();
				});

				app.InitializeComponent();
				splash.Close(TimeSpan.FromMilliseconds(500));
				Logger.Trace("SplashScreen Closed");

				CollectCPUandRAMMetrics();

				Logger.Trace("Application.Run");
				app.Run();

				// Each shutdown step is guarded separately so a logging failure cannot stop
				// cleanup or the final flush.
				try {
					try { SingleInstance<App>.Cleanup(); }
					catch (Exception e) { try { Logger.Warn(e); } catch { } }
					try { Logger.Info("Ability Drive closed cleanly"); } catch { }
				}
				catch { /**/}
				// Flush before Shutdown so that queued asynchronous log writes are written before
				// the process exits.
				LogManager.Flush(TimeSpan.FromSeconds(5)); //needed to ensure that all logs make it out because shutdown is async.
				LogManager.Shutdown();
			}
		}
		
		/// <summary>
		/// async void: exceptions that escape here are not observed by Main.
		/// </summary>
		private static async void CollectCPUandRAMMetrics() {
			//await on the CPU Counter initialization task and then kick off the metric collection timer for every 10 seconds
			var perfInit = Task.Run(() => {
				try {
					_cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
					_ramCounter = new PerformanceCounter("Memory", "Available MBytes");
				} catch (InvalidOperationException ioEx) {
					Logger.Warn("Unable to initialize performance counters: " + ioEx.Message);
				}
			});
			// Counters are created on a worker thread because creating them can be slow; the timer
			// starts only afterwards, so the first tick never sees a counter that is half set up.
			await perfInit;

			_perfMetricsTimer = new Timer((_) => {
				// Either counter stays null if creating it threw, and its value is then null and
				// is submitted as NaN.
				float? cpu = _cpuCounter?.NextValue();
				float? freeMem = _ramCounter?.NextValue();
				var apm = CalculateAPM();

				Measure.Calculate();

				//Every 30 iterations (5 minutes) log the metrics to Telemetry
				if (_metricsDelay++ % 30 == 0) {
					try { 
						Logger.Info($"{GazePointer.GazePointer.DeviceInformation} {DeviceInformation.DeviceModel} {apm:F1}: apm, {Measure.JitterAverage:F1} ms jitteravg, {Measure.JitterMaximum:F1} ms jittermax, {Measure.FPS:F1} fps, {cpu:F1}% cpu, {freeMem} MB Free");
						SubmitADPerfMetrics(GazePointer.GazePointer.DeviceInformation, DeviceInformation.DeviceModel, apm, Measure.JitterAverage, Measure.FPS, cpu, freeMem);
					} catch (InvalidOperationException ioEx) {
						Logger.Warn("Unable to access performance counters: " + ioEx.Message);
					}
				} else {
					//debug trace log every call
					Logger.Trace($"{apm:F1} apm, {Measure.JitterAverage:F1} ms jitteravg, {Measure.JitterMaximum:F1} ms jittermax, {Measure.FPS:F1} fps, {cpu:F1}% cpu, {freeMem} MB Free");
				}			
			}, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));			
		}
		
		internal static void SubmitADMetrics(string gazeDevice, string deviceModel, DriveLayout driveLayout, Visibility showMode) {
			Store.Enqueue(new ADMetrics_2110 { GazeDevice = gazeDevice, DeviceModel = deviceModel, DriveLayout = driveLayout.ToString(), ShowMode = showMode.ToString() });
		}

		internal static void SubmitADPerfMetrics(String gazeDevice, String deviceModel, double apm, double jitter, double fps, double? cpu, double? freeMem) {
			Store.Enqueue(new ADPerfMetrics_2207 { GazeDevice = gazeDevice, DeviceModel = deviceModel, APM = apm, Jitter = jitter, FPS = fps, CPU = cpu ?? double.NaN, FreeMem  = freeMem ?? double.NaN });
		}
	}
}
