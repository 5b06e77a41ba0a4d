using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DalraNo.GazeInput
{
    /// <summary>
    /// A full-screen window that shows one calibration target at a time while the tracker
    /// collects samples for it.
    /// </summary>
    internal static class CalibrationTargets
    {
        /// <summary>
        /// The centre and the four corners, inset a tenth of the screen, as 0..1 screen points.
        /// </summary>
        public static readonly Point[] Usual =
        {
            new Point(0.5, 0.5), new Point(0.1, 0.1), new Point(0.9, 0.1), new Point(0.1, 0.9), new Point(0.9, 0.9)
        };

        /// <summary>
        /// Shows each point in turn, waits for the eyes to settle on it, then awaits collect for
        /// it. False as soon as one collection fails.
        /// </summary>
        public static async Task<bool> Show(Window parentWindow, IReadOnlyList<Point> points, Func<int, Point, Task<bool>> collect)
        {
            const double size = 30;
            var target = new Ellipse { Width = size, Height = size, Fill = Brushes.White };
            var canvas = new Canvas { Background = Brushes.Black };
            canvas.Children.Add(target);
            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                WindowState = WindowState.Maximized,
                Topmost = true,
                Content = canvas,
                Owner = parentWindow
            };
            window.Show();
            try
            {
                for (var i = 0; i < points.Count; i++)
                {
                    Canvas.SetLeft(target, points[i].X * canvas.ActualWidth - size / 2);
                    Canvas.SetTop(target, points[i].Y * canvas.ActualHeight - size / 2);
                    await Task.Delay(800);
                    if (!await collect(i, points[i]))
                        return false;
                }
                return true;
            }
            finally
            {
                window.Close();
            }
        }
    }
}
