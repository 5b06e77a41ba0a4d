/*
 * Defines attached properties that mark WPF elements with gaze-click timing options and maps those
 * marks to one of three shared click-timing presets. Elements carry the flags, and
 * GetGazeClickParameters reads them at lookup time to pick a preset. The slow preset is exposed
 * and can be rescaled through SetDelayedClickSeconds, so the change reaches every element that
 * resolves to it.
 */
using System.Windows;
using DalraNo.GazePointer;

namespace DalraNo.GazeControls
{
    public static class GazeDelay
    {
        public static readonly DependencyProperty GazeDelayProperty =
            DependencyProperty.RegisterAttached("GazeDelay",
                typeof(int), typeof(GazeDelay));

        /// <summary>
        /// Write-only; multiplies the given seconds by 1000 into MouseUpDelay of the shared slow
        /// preset, so 4 gives 4000, the starting value.
        /// </summary>
        public static uint SetDelayedClickSeconds
        {
            set
            {
                DelayedClickParams.MouseUpDelay = value * 1000;

            }
        }

        public readonly static DependencyProperty GazeSuperSlowProperty =
            DependencyProperty.RegisterAttached("GazeSuperSlow",
                typeof(bool), typeof(GazeDelay));

        public readonly static DependencyProperty GazeSlowProperty =
            DependencyProperty.RegisterAttached("GazeSlow",
                typeof(bool), typeof(GazeDelay));

        public readonly static DependencyProperty GazeFastProperty =
            DependencyProperty.RegisterAttached("GazeFast",
                typeof(bool), typeof(GazeDelay));
        /// <summary>
        /// Preset instances are shared and returned by reference rather than copied per element.
        /// </summary>
        private static readonly GazeClickParameters _quickClickParams = new GazeClickParameters
        {
            MouseDownDelay = 50,
            MouseUpDelay = 50,
            RepeatMouseDownDelay = 100
        };
        private static readonly GazeClickParameters _superDelayedClickParams = new GazeClickParameters
        {
            MouseDownDelay = 50,
            MouseUpDelay = 16000,
            RepeatMouseDownDelay = 3000
        };

        /// <summary>
        /// Because this object is shared, a change made through SetDelayedClickSeconds is seen by
        /// every element marked GazeSlow, including earlier callers that kept the reference.
        /// </summary>
        public static GazeClickParameters DelayedClickParams { get; } = new GazeClickParameters
            {
                MouseDownDelay = 50,
                MouseUpDelay = 4000,
                RepeatMouseDownDelay = 3000
            };

        public static int GetGazeDelay(DependencyObject obj)
        {
            return (int)obj.GetValue(GazeDelayProperty);
        }
        public static void SetGazeDelay(DependencyObject obj, int value)
        {
            obj.SetValue(GazeDelayProperty, value);
        }

        public static bool GetGazeSlow(DependencyObject obj)
        {
            return (bool)obj.GetValue(GazeSlowProperty);
        }

        public static void SetGazeSlow(DependencyObject obj, bool value)
        {
            obj.SetValue(GazeSlowProperty, value);
        }

        public static bool GetGazeSuperSlow(DependencyObject obj)
        {
            return (bool)obj.GetValue(GazeSuperSlowProperty);
        }
        public static void SetGazeSuperSlow(DependencyObject obj, bool value)
        {
            obj.SetValue(GazeSuperSlowProperty, value);
        }

        public static bool GetGazeFast(DependencyObject obj)
        {
            return (bool)obj.GetValue(GazeFastProperty);
        }

        public static void SetGazeFast(DependencyObject obj, bool value)
        {
            obj.SetValue(GazeFastProperty, value);
        }

        /// <summary>
        /// Super slow wins over slow. An element with both flags set gets MouseUpDelay 16000, not
        /// 4000. GazeFast and GazeDelay are not read here.
        /// </summary>
        public static GazeClickParameters GetGazeClickParameters(FrameworkElement element)
        {
            if (GetGazeSuperSlow(element))
            {
                return _superDelayedClickParams;
            }
            else if (GetGazeSlow(element))
            {
                return DelayedClickParams;
            }
            
            // The flags are registered without metadata, so unset ones read false and land here.
            return _quickClickParams;
        }
    }
}
