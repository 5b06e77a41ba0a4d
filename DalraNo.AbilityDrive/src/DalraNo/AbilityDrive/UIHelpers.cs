/*
 * Builds small WPF status rows for display. Each row has a coloured circular badge holding an icon
 * glyph, followed by bold message text. The three public helpers differ only in glyph and badge
 * colour. They all delegate to one builder, which returns a new StackPanel that the caller places
 * in its own layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DalraNo.AbilityDrive
{
    internal static class UIHelpers
    {
        /// <summary>
        /// Glyph code points drawn with the FontAwesome font that the builder loads from the
        /// application's resources.
        /// </summary>
        internal const string CHECKMARK = "\xf00c";
        internal const string EXCLAMATION = "\xf071";
        internal const string CIRCLE_X = "\xf057";

        internal static StackPanel StatusMessage(string message) => GenerateStatusMessage(message, CHECKMARK, Brushes.Green);
        internal static StackPanel WarningMessage(string message) => GenerateStatusMessage(message, EXCLAMATION, Brushes.Orange);
        internal static StackPanel ErrorMessage(string message) => GenerateStatusMessage(message, CIRCLE_X, Brushes.DarkRed);

        /// <summary>
        /// With a null symbol, the badge is skipped and the row holds only the text; color matters
        /// only when a symbol is given.
        /// </summary>
        private static StackPanel GenerateStatusMessage(string message, string symbol = null, SolidColorBrush color = null)
        {
            var sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 10)
            };
            if (symbol != null)
            {
                // The badge is a fixed 30x30 square, matching the 30-pixel text border height so
                // that icon and text line up.
                var symbolCanvas = new Canvas { Width = 30, Height = 30, VerticalAlignment = VerticalAlignment.Center };
                var symbolEllipse = new Ellipse { Fill = color, Width = 30, Height = 30 };
                var symbolGrid = new Grid { Width = 30, Height = 30 };
                var symbolIcon = new TextBlock
                {
                    FontSize = 16,
                    FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./fonts/#FontAwesome"),
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.Black,
                    Text = symbol,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                symbolGrid.Children.Add(symbolIcon);
                // Canvas draws children in insertion order, so the ellipse is added first and the
                // grid holding the glyph renders on top of it; both sit at the canvas origin.
                symbolCanvas.Children.Add(symbolEllipse);
                symbolCanvas.Children.Add(symbolGrid);
                sp.Children.Add(symbolCanvas);
            }
            var b = new Border { BorderBrush = null, Height = 30 };
            // The 20-pixel left margin separates the text from the badge; the text colour follows
            // the system highlight-text colour.
            var tb = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(SystemColors.HighlightTextColor), Margin = new Thickness(20, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Text = message };
            b.Child = tb;
            sp.Children.Add(b);

            return sp;
        }
    }
}
