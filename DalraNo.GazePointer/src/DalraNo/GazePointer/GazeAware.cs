using System.Runtime.CompilerServices;
using System.Windows;

namespace DalraNo.GazePointer
{
    /// <summary>
    /// The windows whose buttons gaze may press. Enabling or disabling other windows is the
    /// caller's job.
    /// </summary>
    public static class GazeAware
    {
        private static readonly ConditionalWeakTable<Window, object> Windows = new ConditionalWeakTable<Window, object>();

        public static void SetGazeAware(Window window)
        {
            Windows.GetValue(window, _ => new object());
        }

        public static bool IsGazeAware(Window window) => window != null && Windows.TryGetValue(window, out _);
    }
}
