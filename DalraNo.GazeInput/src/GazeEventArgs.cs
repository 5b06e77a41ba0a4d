/*
 * Holds one gaze sample as both Scaled, fractions of the primary screen, and Screen, pixels; the
 * constructor takes either form, chosen by scaled, and derives the other from the primary screen
 * bounds read at construction.
 */
using System;
using System.Windows;
using System.Windows.Forms;

namespace DalraNo.GazeInput
{
    public class GazeEventArgs : EventArgs
    {
        public GazeEventArgs(double x, double y, long timestamp, bool scaled, EyeDetectionStatus eyes)
        {
            Timestamp = timestamp;
            var bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            if (scaled)
            {
                Scaled = new Point(x, y);
                Screen = new Point(bounds.Left + Scaled.X * bounds.Width, bounds.Top + Scaled.Y * bounds.Height);
            }
            else
            {
                Screen = new Point(x, y);
                // Example: bounds starting at 0,0 and 1920 wide, screen X 960 gives scaled X 0.5.
                Scaled = new Point((Screen.X - bounds.Left) / bounds.Width, (Screen.Y - bounds.Top) / bounds.Height);
            }
            Eyes = eyes;
        }

        public long Timestamp { get; set; }
        public Point Scaled { get; set; }
        public Point Screen { get; set; }
        public EyeDetectionStatus Eyes { get; }

        public GazeEventArgs Clone()
        {
            // Rebuilds from Scaled, so Screen is recomputed against the current bounds.
            return new GazeEventArgs(Scaled.X, Scaled.Y, Timestamp, true, Eyes);
        }
    }
}
