/*
 * Imports the Hiru tracker's native functions: presence check, start and stop, calibration with a
 * result callback, loading a calibration given as a string or the default one, and a gaze data
 * callback. The two hardware-string functions return pointers to native ANSI strings and stay
 * private; getHWNumber and getHWKeyword copy them into managed strings, which are null when the
 * pointer is zero.
 */
using System;
using System.Runtime.InteropServices;
using DalraNo.GazeInput.Irisbond.Enums;

namespace DalraNo.GazeInput.Irisbond
{
    /// <summary>
    /// P/Invoke declarations for the Hiru tracker's own native library, all Cdecl, shaped like
    /// DuoNativeMethods.
    /// </summary>
    internal static class HiruNativeMethods
    {
        /// <summary>
        /// Every import below names this file, so the DLL has to be found under this name when the
        /// first call is made.
        /// </summary>
        internal const string dll_name = "IrisbondHiru.dll";

        /// <summary>
        /// U1 reads the return as a single byte; without it the marshaller would expect a four-byte
        /// Win32 BOOL.
        /// </summary>
        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool trackerIsPresent();

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr getHardwareNumber();

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr getCameraKeyword();

        /// <summary>
        /// START_STATUS and CALIBRATION_STATUS come back as the enums' integer values, so their
        /// members have to match the library's codes.
        /// </summary>
        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern START_STATUS start();

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void stop();

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void startCalibration(int numCalibPoints);

        /// <summary>
        /// The wait is given in minutes, and the returned status tells how the calibration ended.
        /// </summary>
        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern CALIBRATION_STATUS waitForCalibrationToEnd(int timeoutInMinutes);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void loadCalibrationChar(string calibrationChar);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void loadDefaultCalibrationChar();

        /// <summary>
        /// The native side keeps only the function pointer: hold the delegate in a field.
        /// </summary>
        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setDataCallback(DATA_CALLBACK theCallback);

        /// <summary>
        /// As with the data callback, the delegate passed here has to stay reachable while the
        /// library may call it.
        /// </summary>
        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setCalibrationResultsCallback(CALIBRATION_RESULTS_CALLBACK theCallback);

        /// <summary>
        /// Order and types have to match the native callback exactly, since cdecl passes arguments
        /// by position; both eye-detected flags are one-byte bools.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void DATA_CALLBACK(long timestamp, float mouseX, float mouseY, float mouseRawX, float mouseRawY, int screenWidth, int screenHeight,
            [MarshalAs(UnmanagedType.U1)] bool leftEyeDetected, [MarshalAs(UnmanagedType.U1)] bool rightEyeDetected, int imageWidth, int imageHeight,
            float leftEyeX, float leftEyeY, float leftEyeSize, float rightEyeX, float rightEyeY, float rightEyeSize, float distanceFactor);

        /// <summary>
        /// Precision and accuracy errors come for the left eye, the right eye and both combined,
        /// followed by a one-byte cancelled flag.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void CALIBRATION_RESULTS_CALLBACK(
            double leftPrecisionError, double leftAccuracyError,
            double rightPrecisionError, double rightAccuracyError,
            double combinedPrecisionError, double combinedAccuracyError,
            [MarshalAs(UnmanagedType.U1)] bool cancelled);

        /// <inheritdoc cref="getHardwareNumber"/>
        internal static string getHWNumber() => Marshal.PtrToStringAnsi(getHardwareNumber());

        /// <inheritdoc cref="getCameraKeyword"/>
        internal static string getHWKeyword() => Marshal.PtrToStringAnsi(getCameraKeyword());
    }
}
