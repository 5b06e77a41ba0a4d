using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalraNo.GazeInput;
using DalraNo.GazePointer;
using DalraNo.GazePointer.Enums;
using DalraNo.Telemetry;

namespace DalraNo.EyeSmash;

/// <summary>
/// The game: one target at a time at one of nine places, in random order; dwelling on it smashes
/// it, and a hit scores more the nearer the gaze came to its centre. Closing records the session.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Dwell half a second to press the target and a quarter more to smash it.
    /// </summary>
    private static readonly GazeClickParameters SmashClick = new GazeClickParameters
    {
        MouseDownDelay = 500,
        MouseUpDelay = 250,
        RepeatMouseDownDelay = 1000
    };

    /// <summary>
    /// Gaze never presses the close button, so looking at it does not end the game.
    /// </summary>
    private static readonly GazeClickParameters NoGazeClick = new GazeClickParameters
    {
        MouseDownDelay = uint.MaxValue,
        MouseUpDelay = uint.MaxValue,
        RepeatMouseDownDelay = uint.MaxValue
    };

    private readonly Random _random = new Random();
    private readonly Queue<int> _places = new Queue<int>();
    private readonly List<IList<Point>> _dwells = new List<IList<Point>>();
    private readonly List<Point> _dwellSamples = new List<Point>();
    private readonly List<(int Place, double Distance)> _hits = new List<(int, double)>();
    private GazePointer.GazePointer _gp;
    private int _place;
    private int _points;
    private bool _recorded;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (Reliability.DebugMode.Debug)
            Integration.Debugger.ManageWindow(this);
        GazeAware.SetGazeAware(this);
        _gp = new GazePointer.GazePointer(this, SmashClick, element => element == CloseButton ? NoGazeClick : null, GazeDot.Ball);
        GazePointer.GazePointer.GazePoint += OnGazePoint;
        ShowScore();
        NextTarget();
    }

    private void OnGazePoint(object sender, GazeEventArgs e)
    {
        if (e.Eyes == EyeDetectionStatus.NoEyes || double.IsNaN(e.Screen.X) || double.IsNaN(e.Screen.Y))
            return;
        Dispatcher.BeginInvoke(new Action(() => _dwellSamples.Add(e.Screen)));
    }

    /// <summary>
    /// Shows the target at the next place of a shuffled round of all nine.
    /// </summary>
    private void NextTarget()
    {
        if (_places.Count == 0)
            foreach (var place in Enumerable.Range(0, 9).OrderBy(_ => _random.Next()))
                _places.Enqueue(place);
        _place = _places.Dequeue();
        Grid.SetRow(Target, _place / 3);
        Grid.SetColumn(Target, _place % 3);
        // Corners and edges sit against the screen's sides.
        Target.HorizontalAlignment = new[] { HorizontalAlignment.Left, HorizontalAlignment.Center, HorizontalAlignment.Right }[_place % 3];
        Target.VerticalAlignment = new[] { VerticalAlignment.Top, VerticalAlignment.Center, VerticalAlignment.Bottom }[_place / 3];
        _dwellSamples.Clear();
    }

    /// <summary>
    /// The dwell on the target begins: the gaze samples from here on are where it rests.
    /// </summary>
    private void Target_Press(object sender, MouseButtonEventArgs e)
    {
        _dwellSamples.Clear();
    }

    private void Target_Click(object sender, RoutedEventArgs e)
    {
        var centre = Target.PointToScreen(new Point(Target.ActualWidth / 2, Target.ActualHeight / 2));
        // Without gaze (touch or mouse) the pointer's position stands for it.
        var rested = _dwellSamples.Count > 0
            ? new Point(_dwellSamples.Average(p => p.X), _dwellSamples.Average(p => p.Y))
            : PointToScreen(Mouse.GetPosition(this));
        var distance = (rested - centre).Length;
        _hits.Add((_place, distance));
        _dwells.Add(_dwellSamples.ToList());
        _points += Math.Max(10, 100 - (int)(distance / 5));
        ShowScore();
        NextTarget();
    }

    private void ShowScore() => ScoreText.Text = $"Hits: {_hits.Count}   Points: {_points}";

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void MainWindow_Closing(object sender, CancelEventArgs e)
    {
        GazePointer.GazePointer.GazePoint -= OnGazePoint;
        if (!_recorded)
        {
            _recorded = true;
            var record = new Data_2508
            {
                AppName = AppInfo.Name,
                AppVersion = AppInfo.Version,
                DeviceInformation = GazePointer.GazePointer.DeviceInformation,
                Location = Location.Watcher.Location,
                Hits = _hits.Count,
                Points = _points
            };
            record.SetAccuracy(_hits, _dwells);
            Logger.Info($"Session: {record.Hits} hits, {record.Points} points, {record.AverageSpatialAccuracy:F1} px average accuracy");
            Store.Enqueue(record);
        }
        _gp?.Dispose();
        _gp = null;
    }
}
