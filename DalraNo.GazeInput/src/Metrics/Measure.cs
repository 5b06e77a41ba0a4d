using System;
using System.Collections.Generic;
using System.Linq;

namespace DalraNo.GazeInput.Metrics
{
    /// <summary>
    /// Rate and timing steadiness of the gaze samples since the last Calculate.
    /// </summary>
    public static class Measure
    {
        private static readonly object Lock = new object();
        private static List<double> _timestamps = new List<double>();
        /// <summary>
        /// Monotonic, so a change of the wall clock does not distort the rate; it also times each
        /// sample's arrival, as the trackers stamp samples on clocks that differ by validity.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch Since = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>Samples per second.</summary>
        public static double FPS { get; private set; }

        /// <summary>Average distance, in ms, of the gaps between samples from their mean.</summary>
        public static double JitterAverage { get; private set; }

        /// <summary>Largest distance, in ms, of a gap between samples from their mean.</summary>
        public static double JitterMaximum { get; private set; }

        public static void Tick(object sender, GazeEventArgs e)
        {
            lock (Lock)
                _timestamps.Add(Since.Elapsed.TotalMilliseconds);
        }

        public static void Calculate()
        {
            List<double> samples;
            double seconds;
            lock (Lock)
            {
                samples = _timestamps;
                _timestamps = new List<double>();
                seconds = Since.Elapsed.TotalSeconds;
                Since.Restart();
            }

            FPS = seconds > 0 ? samples.Count / seconds : 0;
            if (samples.Count < 2)
            {
                JitterAverage = JitterMaximum = 0;
                return;
            }
            var gaps = samples.Zip(samples.Skip(1), (a, b) => b - a).ToList();
            var mean = gaps.Average();
            var deviations = gaps.Select(g => Math.Abs(g - mean)).ToList();
            JitterAverage = deviations.Average();
            JitterMaximum = deviations.Max();
        }
    }
}
