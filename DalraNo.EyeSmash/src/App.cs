/*
 * Starts the WPF app: hooks crash handling and sets up logging on the new App before its UI loads,
 * then loads its XAML components and enters the message loop.
 */
using System;
using System.Windows;

namespace DalraNo.EyeSmash;

public partial class App : Application
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// WPF requires its UI thread to run in a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        var app = new App();
        DalraNo.Reliability.CrashHandler.Hook(app);
        DalraNo.Telemetry.Logging.Initialize(DalraNo.Reliability.DebugMode.Debug);
        DalraNo.Location.Watcher.Collect();

        Logger.Info($"{DalraNo.Telemetry.AppInfo.Name} {DalraNo.Telemetry.AppInfo.Version} starting{(DalraNo.Reliability.DebugMode.Debug ? " in debug mode" : "")}");
        app.InitializeComponent();
        app.Run();
    }
}
