/*
 * Declares the P/Invoke surface of the native tracker library: device presence and start/stop,
 * positioning, testing, calibration setup and GUI, gaze-control settings, and the registration of
 * managed callbacks. Every import uses the Cdecl calling convention against the single library
 * named by dll_name. Functions that return C strings are declared private as IntPtr and reached
 * through the four small wrappers at the end, which copy the text into managed strings. The
 * delegate types describe the callbacks the native side invokes. Their parameter order and
 * marshalling must match the native signatures exactly, or the arguments will be misread.
 */
using System;
using System.Runtime.InteropServices;
using DalraNo.GazeInput.Irisbond.Enums;


namespace DalraNo.GazeInput.Irisbond
{
    /// <summary>
    /// All members are static, so this class holds no state of its own; it only declares entry
    /// points and callback shapes.
    /// </summary>
    internal static class DuoNativeMethods
    {
		/// <summary>
		/// Shared by every DllImport below. The loader resolves the library on the first call into
		/// any import, so a missing file surfaces there as DllNotFoundException, not when this
		/// class is referenced.
		/// </summary>
		internal const string dll_name = "IrisbondAPI.dll";

        /// <summary>
        /// MarshalAs U1 reads the return as a one-byte C++ bool; without it the marshaller would
        /// read a four-byte Win32 BOOL.
        /// </summary>
        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool trackerIsPresent();

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        public static extern int checkTrackerConnection();

        /// <summary>
        /// Kept private because the raw pointer is only useful after conversion; getHWNumber wraps
        /// it.
        /// </summary>
        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr getHardwareNumber();

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr getCameraKeyword();

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int getCameraFocusDistance();

        /// <summary>
        /// This bool parameter has no MarshalAs attribute, so the default P/Invoke marshalling
        /// passes it as a four-byte Win32 BOOL. The same holds for the other plain bool parameters
        /// in this class.
        /// </summary>
        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        public static extern int image_streaming(bool stream);
        
        /// <summary>
        /// The native int is reinterpreted as START_STATUS, so a value with no named member still
        /// arrives as that enum type and callers need a default branch.
        /// </summary>
        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern START_STATUS start();

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void stop();

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void showPositioningWindow();

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void hidePositioningWindow();

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        public static extern void setPositioningLedBehaviour(POSITIONING_LED_BEHAVIOUR mode);


        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void startTesting(int userDistance);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setTestingRecording(bool record);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setCalibrationParameters(double travelTime, double fixationTime);

        /// <summary>
        /// The two colours are passed as raw 32-bit values; the channel layout is whatever the
        /// native library expects.
        /// </summary>
        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setCalibrationColors(UInt32 targetColor, UInt32 backgroundColor);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setTargetSize(int targetSize);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setLocalTargetImage(int index);

        /// <summary>
        /// With the default CharSet, the path string is marshalled as an ANSI, null-terminated copy
        /// for the duration of the call.
        /// </summary>
        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool loadTargetImage(string pathToImage);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setLocalTargetAnimation();

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool loadTargetAnimationSpriteSheet(string pathToAnimation, int frames, float loopTime);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void startCalibration(int numCalibPoints);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void cancelCalibration();

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void startImproveCalibration();

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void startCalibrationRectification();

        /// <summary>
        /// Blocks the calling thread until the native calibration ends or the timeout, given in
        /// minutes, runs out. The result is reported as CALIBRATION_STATUS.
        /// </summary>
        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern CALIBRATION_STATUS waitForCalibrationToEnd(int timeoutInMinutes);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void showCalibrationGUI(bool show);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void showCalibrationPointErrorGUI(bool show);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void showCalibrationResultsGUI(bool show);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setStepByStepCalibration(bool step);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void resumeCalibration();

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr getDefaultCalibrationChar();

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr getCalibrationChar();

        /// <summary>
        /// The managed string is marshalled as an ANSI copy, so the caller's string needs no
        /// pinning after the call returns.
        /// </summary>
        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void loadCalibrationChar(string calibrationChar);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void loadDefaultCalibrationChar();

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool setUserEyeControlMode(CONTROLLING_EYE controlMode);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setSmoothValue(int smooth);
             
        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setBlinkConfiguration(double singleTime, double cancelTime, bool bothEyesRequired);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setDwellConfiguration(int areaPixels, double time, bool bothEyesRequired);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setHighPerformanceMode(bool enable);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool isHighPerformanceMode();
 
        /// <summary>
        /// Native code keeps the function pointer made from this delegate. The caller must hold a
        /// reference to the delegate instance for as long as it stays registered, or the garbage
        /// collector may free it while it is still being called.
        /// </summary>
        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setDataCallback(DATA_CALLBACK theCallback);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setCalibrationResultsCallback(CALIBRATION_RESULTS_CALLBACK theCallback);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setCalibrationResultsPointsCallback(CALIBRATION_RESULTS_POINTS_CALLBACK theCallback);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setCalibrationCancelledCallback(CALIBRATION_CANCELLED_CALLBACK theCallback);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setCalibrationTargetCallback(CALIBRATION_TARGET_CALLBACK theCallback);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setCalibrationPointErrorCallback(CALIBRATION_POINT_ERROR_CALLBACK theCallback);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setImageCallback(IMAGE_CALLBACK theCallback);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setBlinkCallback(BLINK_CALLBACK theCallback);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setDwellCallback(DWELL_CALLBACK theCallback);

        [DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setButtonPressedCallback(BUTTON_CALLBACK theCallback);



		/// <summary>
		/// The argument order must match the native callback exactly. The two eye-detected flags
		/// are marked U1 because the native side passes one-byte bools.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void DATA_CALLBACK(long timestamp, float mouseX, float mouseY, float mouseRawX, float mouseRawY, int screenWidth, int screenHeight,
            [MarshalAs(UnmanagedType.U1)] bool leftEyeDetected, [MarshalAs(UnmanagedType.U1)] bool rightEyeDetected, int imageWidth, int imageHeight,
            float leftEyeX, float leftEyeY, float leftEyeSize, float rightEyeX, float rightEyeY, float rightEyeSize, float distanceFactor);


        /// <summary>
        /// The image buffer arrives as a raw pointer together with its rows, cols and channels. Any
        /// copy must be sized from those values.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void IMAGE_CALLBACK(IntPtr data, int rows, int cols, int channels, long timestamp);


        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void BLINK_CALLBACK(int x, int y, int screenWidth, int screenHeight);


        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void DWELL_CALLBACK(int mouseX, int mouseY, int screenWidth, int screenHeight);


        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void BUTTON_CALLBACK();

        #region Callbacks calibration process


        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void CALIBRATION_CANCELLED_CALLBACK();


        /// <summary>
        /// The bool return has no MarshalAs attribute, so it is marshalled back as a four-byte
        /// Win32 BOOL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool CALIBRATION_POINT_ERROR_CALLBACK();


        /// <summary>
        /// Six error values, for the left eye, right eye and combined, each with precision and
        /// accuracy, are followed by a one-byte cancelled flag.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void CALIBRATION_RESULTS_CALLBACK(
            double leftPrecisionError, double leftAccuracyError,
            double rightPrecisionError, double rightAccuracyError,
            double combinedPrecisionError, double combinedAccuracyError,
            [MarshalAs(UnmanagedType.U1)] bool cancelled);


        /// <summary>
        /// Each array arrives as a raw IntPtr with no element type or length checking by the
        /// marshaller. nPoints is the only count supplied.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void CALIBRATION_RESULTS_POINTS_CALLBACK(int nPoints,
            IntPtr xCoords, IntPtr yCoords,
            IntPtr leftErrorsPx, IntPtr rightErrorsPx, IntPtr combinedErrorsPx,
            IntPtr leftErrorsNorm, IntPtr rightErrorsNorm, IntPtr combinedErrorsNorm);


        /// <summary>
        /// The target position arrives as doubles next to the screen size. The final U1 flag
        /// reports whether the target was fixated.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void CALIBRATION_TARGET_CALLBACK(double pointX, double pointY, int screenWidth, int screenHeight,
            [MarshalAs(UnmanagedType.U1)] bool fixated);
        #endregion

        /// <inheritdoc cref="getHardwareNumber"/>
        internal static string getHWNumber()
        {
            // PtrToStringAnsi copies the characters into a new managed string and returns null
            // when the pointer is IntPtr.Zero. This code does not free the native pointer.
            return Marshal.PtrToStringAnsi(getHardwareNumber());
        }
            
        /// <inheritdoc cref="getCameraKeyword"/>
        internal static string getHWKeyword()
        {
            return Marshal.PtrToStringAnsi(getCameraKeyword());
        }

        /// <inheritdoc cref="getDefaultCalibrationChar"/>
        internal static string getDefaultCalibrationString()
        {
            // Uses the same conversion as getHWNumber, applied to the library's default
            // calibration data.
            return Marshal.PtrToStringAnsi(getDefaultCalibrationChar());
        }

        /// <inheritdoc cref="getCalibrationChar"/>
        internal static string getCalibrationString()
        {
            // Returns the calibration currently held by the native library as a managed copy. Its
            // text can later be passed back through loadCalibrationChar.
            return Marshal.PtrToStringAnsi(getCalibrationChar());
        }
    }
}
