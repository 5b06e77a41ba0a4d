/*
 * Splits a command-line string into arguments with the Windows shell parser. The pointer array
 * that parser returns is copied into managed strings and then freed.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using DalraNo.Integration.Win32;

namespace Microsoft.Shell
{
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        public static string[] CommandLineToArgvW(string cmdLine)
        {
            IntPtr argv = IntPtr.Zero;
            try
            {
                argv = Shell32.CommandLineToArgvW(cmdLine, out var numArgs);
                if (argv == IntPtr.Zero)
                {
                    // A Win32Exception created without arguments takes its error code from the
                    // last Win32 error.
                    throw new Win32Exception();
                }
                string[] args = new string[numArgs];
                for (int i = 0; i < numArgs; i++)
                {
                    // Each entry is a pointer-sized slot, so slot i sits at offset i × IntPtr
                    // size; with 8-byte pointers, index 2 is read at offset 16.
                    var strPtr = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    args[i] = Marshal.PtrToStringUni(strPtr);
                }

                return args;
            }
            finally
            {
                // Runs on success and on failure, so the array allocated by the shell call is
                // released once the strings have been copied.
                Kernel32.LocalFree(argv);
            }
        }

        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);
    }
}
