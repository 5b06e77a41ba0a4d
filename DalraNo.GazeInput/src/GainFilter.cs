/*
 * Smooths gaze samples: small moves are blended toward the new point by Gain, while a jump longer
 * than SaccadeDistance resets the filter to the raw point. Update keeps the filtered point between
 * calls, so one instance serves one gaze stream.
 */
using System;
using System.Windows;

namespace DalraNo.GazeInput
{
    public class GainFilter
    {
        public static double DefaultSaccadeDistance = 0.1;
        public static double DefaultGain = 0.1;

        public double SaccadeDistance = DefaultSaccadeDistance;
        public double Gain = DefaultGain;

        public GainFilter()
        {
        }

        /// <summary>
        /// Starts at the origin, so a first sample farther than SaccadeDistance from (0,0) passes
        /// through unchanged.
        /// </summary>
        private Point _filteredPoint;

        public GazeEventArgs Update(GazeEventArgs gazeEventArgs)
        {
            if (gazeEventArgs == null)
            {
                throw new ArgumentException("gazeEventArgs == null");
            }

            // If we dont see eyes return the new data
            if (gazeEventArgs.Eyes == EyeDetectionStatus.NoEyes)
            {
                return gazeEventArgs.Clone();
            }

            Point currentPoint = gazeEventArgs.Scaled;

            if (Point.Subtract(currentPoint, _filteredPoint).Length > SaccadeDistance)
            {
                _filteredPoint = gazeEventArgs.Scaled;
                return gazeEventArgs.Clone();
            }

            // Example: Gain 0.1, filtered X 0.50 and current X 0.70 give 0.52.
            _filteredPoint.X += Gain * (currentPoint.X - _filteredPoint.X);
            _filteredPoint.Y += Gain * (currentPoint.Y - _filteredPoint.Y);

            return new GazeEventArgs(_filteredPoint.X, _filteredPoint.Y, gazeEventArgs.Timestamp, true,
                gazeEventArgs.Eyes);
        }
    }
}
