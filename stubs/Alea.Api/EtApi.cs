// Stand-in for Alea.Api, the .NET client of the Alea (IntelliGaze) eye-tracking server, which no
// registry serves. Only the members this project calls. Open tries the server address it is
// given over TCP and answers NoServer when nothing listens there; with no tracker behind it, a
// reached server keeps the parameters it is given and ends a calibration at once.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Alea.Api
{
    public enum ApiError
    {
        None,
        NoServer,
        NotConnected,
        IPAddressInvalid,
        ParameterUnknown,
    }

    public enum PointLocationEnum { ET_LOCATION_FULLSCREEN }

    public enum EyeTypeEnum { ET_EYE_LEFT, ET_EYE_RIGHT, ET_EYE_BOTH }

    [StructLayout(LayoutKind.Sequential)]
    public struct RawData
    {
        public long timeStamp;
        public double intelliGazeX;
        public double intelliGazeY;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct EyeStatus
    {
        public double leftEyeX;
        public double rightEyeX;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void RawDataDelegate(ref RawData data, IntPtr userData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void EyeStatusDelegate(ref EyeStatus eyeStatus, IntPtr userData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CalibrationDoneDelegate(ref int data, bool improvementSuggestion, IntPtr userData);

    public class EtApi
    {
        private TcpClient _server;
        private readonly Dictionary<int, double> _parameters = new Dictionary<int, double>();

        private ApiError Connected => _server?.Connected == true ? ApiError.None : ApiError.NotConnected;

        public ApiError IsOpen(out bool isOpen)
        {
            isOpen = _server?.Connected == true;
            return ApiError.None;
        }

        public ApiError Open(string developerKey, string serverAddress, int serverPort, string clientAddress, int clientPort)
        {
            var client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(serverAddress, serverPort).Wait(500))
                {
                    client.Close();
                    return ApiError.NoServer;
                }
            }
            catch (AggregateException)
            {
                client.Close();
                return ApiError.NoServer;
            }
            _server = client;
            return ApiError.None;
        }

        public ApiError Close()
        {
            _server?.Close();
            _server = null;
            return ApiError.None;
        }

        public ApiError Version(out int feature, out int patch, out int step, out int build)
        {
            feature = patch = step = build = 0;
            return Connected;
        }

        public ApiError HideStatusWindow() => Connected;

        public ApiError SetRawDataCB(int callback, IntPtr userData) => Connected;

        public ApiError SetEyeStatusCB(int callback, IntPtr userData) => Connected;

        public ApiError DataStreaming(int enable) => Connected;

        public ApiError SetGeneralParameter(int id, double value)
        {
            if (Connected != ApiError.None) return Connected;
            _parameters[id] = value;
            return ApiError.None;
        }

        public ApiError GetGeneralParameter2(int id, out double value)
        {
            value = 0;
            if (Connected != ApiError.None) return Connected;
            return _parameters.TryGetValue(id, out value) ? ApiError.None : ApiError.ParameterUnknown;
        }

        public ApiError PerformCalibration(int points, PointLocationEnum location, bool randomize, bool slow, bool audio,
            EyeTypeEnum eye, bool calibrationImprovement, bool skipBadPoints, bool autoAccept, int backgroundColor, int foregroundColor, string imageName)
            => Connected;

        /// <summary>
        /// No tracker calibrates behind the stand-in, so the callback is called at once.
        /// </summary>
        public ApiError SetCalibrationDoneCB(int callback, IntPtr userData)
        {
            if (Connected != ApiError.None) return Connected;
            var done = Marshal.GetDelegateForFunctionPointer<CalibrationDoneDelegate>(new IntPtr(callback));
            var data = 0;
            done(ref data, false, userData);
            return ApiError.None;
        }

        public ApiError SaveCalibration(string name) => Connected;
    }
}
