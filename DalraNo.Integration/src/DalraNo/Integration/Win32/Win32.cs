using System;
using System.Runtime.InteropServices;

namespace DalraNo.Integration.Win32
{
    public static class Shell32
    {
        /// <summary>
        /// Splits a command line as Windows does; free the result with Kernel32.LocalFree.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        public static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);
    }

    public static class Kernel32
    {
        [DllImport("kernel32.dll")]
        public static extern IntPtr LocalFree(IntPtr hMem);
    }

    /// <summary>
    /// Window messages; the numbers are Windows' own.
    /// </summary>
    public enum WM : uint
    {
        NULL = 0x0000,
        CREATE = 0x0001,
        DESTROY = 0x0002,
        CLOSE = 0x0010,
        QUIT = 0x0012,
        SHOWWINDOW = 0x0018,
        ACTIVATEAPP = 0x001C,
        COPYDATA = 0x004A,
        SYSCOMMAND = 0x0112,
    }
}
