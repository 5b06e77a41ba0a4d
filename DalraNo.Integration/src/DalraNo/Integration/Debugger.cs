using System.Windows;

namespace DalraNo.Integration
{
    public static class Debugger
    {
        /// <summary>
        /// In debug mode a full-screen window must not cover the debugger: a normal, resizable
        /// window that is not topmost.
        /// </summary>
        public static void ManageWindow(Window window)
        {
            window.Topmost = false;
            window.WindowStyle = WindowStyle.SingleBorderWindow;
            window.ResizeMode = ResizeMode.CanResize;
            window.WindowState = WindowState.Normal;
        }
    }
}
