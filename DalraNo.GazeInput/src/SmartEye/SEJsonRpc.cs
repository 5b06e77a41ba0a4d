/*
 * Declares the managed entry points into the native SEJsonRpc.dll together with the structs and
 * enums those calls exchange. A caller gets a handle from seInitialize and passes that same IntPtr
 * as the first argument to every other entry point, including seFree. Most requests take a
 * seFunctionCallback plus an opaque userContext pointer and return an SEJsonRpcRequestResult
 * holding a request id, a status and two native pointers, which seParseSEErrorId maps to an
 * SEError. The class keeps no state of its own, so everything about a connection sits behind the
 * native handle.
 */
using System;
using System.Runtime.InteropServices;

namespace DalraNo.GazeInput.SmartEye
{
    public static class SEJsonRpc
    {
        /// <summary>
        /// Every import names this one file, so the runtime loads it once, on the first call into
        /// any of them; if it cannot be found, that first call throws DllNotFoundException.
        /// </summary>
        private const string DllName = "SEJsonRpc.dll";

        /// <summary>
        /// Cdecl must match how the native exports are built, and on 32-bit x86 a mismatch leaves
        /// the stack unbalanced after each call. SEJsonRpcRequestResult holds only ints, an enum
        /// and IntPtrs, so it is blittable and the ref passes a pointer to the caller's own copy
        /// rather than a marshalled duplicate.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEError seParseSEErrorId(ref SEJsonRpcRequestResult result);

        /// <summary>
        /// handle is passed by ref so the native side can write the new handle into the caller's
        /// IntPtr. hostname goes over as a null-terminated ANSI string, and each of the two
        /// seCallback arguments has its own context pointer.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seInitialize(ref IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] string hostname, int port, seCallback disconnectedCallback, IntPtr disconnectContext, seCallback connectCallback, IntPtr connectContext);

        /// <summary>
        /// seFree returns nothing, so a failure here cannot be observed from managed code; it takes
        /// the IntPtr that seInitialize wrote.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void seFree(IntPtr handle);

        /// <summary>
        /// Unlike the requests below, the connection status comes back directly as an enum value,
        /// not through an SEJsonRpcRequestResult and a callback.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcConnectionStatus seGetConnectionStatus(IntPtr handle);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seGetRealTimeClock(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seGetRPCVersion(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seGetState(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seGetProductName(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seGetCameraType(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seGetFirmwareVersions(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        /// <summary>
        /// Every LPStr string is copied into a temporary null-terminated buffer before the call, in
        /// the system ANSI code page on Windows, so characters that code page lacks are replaced
        /// during conversion. In means nothing the native side writes into that buffer is copied
        /// back.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seSetLogSpecification(IntPtr handle, [In, MarshalAs(UnmanagedType.LPStr)] string spec, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seSetLogFile(IntPtr handle, [In, MarshalAs(UnmanagedType.LPStr)] string filename, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seLoadProfile(IntPtr handle, [In, MarshalAs(UnmanagedType.LPStr)] string filename, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seSaveProfile(IntPtr handle, [In, MarshalAs(UnmanagedType.LPStr)] string filename, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seClearProfile(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seStartLogging(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seStopLogging(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seStartTracking(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seStopTracking(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seSetRecordingFile(IntPtr handle, [In, MarshalAs(UnmanagedType.LPStr)] string filename, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seStartRecording(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seStopRecording(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seSetImageSourceRecording(IntPtr handle, [In, MarshalAs(UnmanagedType.LPStr)] string filename, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seSetImageSourceCameras(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seKeyDown(IntPtr handle, [In, MarshalAs(UnmanagedType.LPStr)] string key, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seKeyUp(IntPtr handle, [In, MarshalAs(UnmanagedType.LPStr)] string key, seFunctionCallback cb, IntPtr userContext);

        /// <summary>
        /// The target position arrives as three separate doubles and the timeout as a plain int,
        /// and this signature states no units for either. The same int targetId parameter also
        /// appears on seStartCollectSamplesByTargetName, seStartCollectSamplesObject,
        /// seRetrieveTargetStatistics and seClearTargetSamples.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seStartCollectSamplesWCS(IntPtr handle, int targetId, double x, double y, double z, int timeout, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seStartCollectSamplesByTargetName(IntPtr handle, int targetId, [In, MarshalAs(UnmanagedType.LPStr)] string targetName, int timeout, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seStartCollectSamplesObject(IntPtr handle, int targetId, [In, MarshalAs(UnmanagedType.LPStr)] string objectName, double x, double y, double z, int timeout, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seStopCollectSamples(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seCalibrateGaze(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seApplyGazeCalibration(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seClearGazeCalibration(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seStartCollectPointSamplesAutomatic(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seStopCollectPointSamplesAutomatic(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seRetrieveTargetStatistics(IntPtr handle, int targetId, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seRetrieveCalibrationResults(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seClearTargetSamples(IntPtr handle, int targetId, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seClearAllTargetSamples(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        /// <summary>
        /// A UDP stream is opened with a port, a spec string and a client address, and closing it
        /// takes both the port and the client address again, while the TCP pair below is closed by
        /// port alone.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seOpenDataStreamUDP(IntPtr handle, int port, [In, MarshalAs(UnmanagedType.LPStr)] string spec, [In, MarshalAs(UnmanagedType.LPStr)] string clientAddress, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seCloseDataStreamUDP(IntPtr handle, int port, [In, MarshalAs(UnmanagedType.LPStr)] string clientAddress, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seOpenDataStreamTCP(IntPtr handle, int port, [In, MarshalAs(UnmanagedType.LPStr)] string spec, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seCloseDataStreamTCP(IntPtr handle, int port, seFunctionCallback cb, IntPtr userContext);

        /// <summary>
        /// Subscribing takes a seNotificationCallback rather than the seFunctionCallback of
        /// ordinary requests. Unsubscribing takes only the notification name, with no callback or
        /// context.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seSubscribeToNotification(IntPtr handle, [In, MarshalAs(UnmanagedType.LPStr)] string notificationName, seNotificationCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seUnsubscribeToNotification(IntPtr handle, [In, MarshalAs(UnmanagedType.LPStr)] string notificationName);


        /// <summary>
        /// Sending a notification passes its parameters as one string and takes no callback or
        /// context, so the returned SEJsonRpcRequestResult is all the caller gets back from this
        /// call.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seSendNotification(IntPtr handle, [In, MarshalAs(UnmanagedType.LPStr)] string notificationName, [In, MarshalAs(UnmanagedType.LPStr)] string notificationParams);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seGetWorldModel(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seSetWorldModel(IntPtr handle, [In, MarshalAs(UnmanagedType.LPStr)] string worldModel, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seLoadWorldModel(IntPtr handle, [In, MarshalAs(UnmanagedType.LPStr)] string worldModelFile, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seShutdown(IntPtr handle, seFunctionCallback cb, IntPtr userContext);

        /// <summary>
        /// index goes over as a 32-bit int and scale as a 32-bit float, so a double has to be cast
        /// explicitly before the call.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seGetCameraImage(IntPtr handle, int index, float scale, seFunctionCallback cb, IntPtr userContext);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SEJsonRpcRequestResult seSetReflexReductionMode(IntPtr handle, SEReflexReductionMode rrMode, seFunctionCallback cb, IntPtr userContext);
    }

    /// <summary>
    /// These enums marshal as their underlying int, so member order fixes the numbers read from
    /// native code: CONNECTED is 0, TRY_CONNECT 1 and NOT_CONNECTED 2. Reordering the members
    /// changes how the returned values are read.
    /// </summary>
    public enum SEJsonRpcConnectionStatus
    {
        CONNECTED,
        TRY_CONNECT,
        NOT_CONNECTED
    }

    /// <summary>
    /// OK is 0, FAILED 1 and PENDING 2. Because OK is zero, a default or zero-filled
    /// SEJsonRpcRequestResult reads as OK.
    /// </summary>
    public enum SEJsonRpcRequestStatus
    {
        OK,
        FAILED,
        PENDING
    }

    /// <summary>
    /// Without a StructLayout attribute a C# struct is laid out sequentially, so these four fields
    /// must keep the native struct's order and sizes for the by-value return and the ref argument
    /// to line up. requestError and jsonResponse are raw native addresses that take Marshal methods
    /// to read, and nothing in this struct releases what they point to.
    /// </summary>
    public struct SEJsonRpcRequestResult
    {
        public int requestId;
        public SEJsonRpcRequestStatus requestStatus;
        public IntPtr requestError;
        public IntPtr jsonResponse;
    }

    /// <summary>
    /// Because dataId is a string marshalled as LPStr, this struct is not blittable, so the
    /// marshaller converts it field by field to and from a char pointer whenever it crosses to
    /// native code.
    /// </summary>
    public struct SEOutputData
    {
        public int numericalDataId;
        [MarshalAs(UnmanagedType.LPStr)] public string dataId;
        public SEType typeId;
    }

    /// <summary>
    /// NotSet is 0, so a default SEEyelidState reads as NotSet rather than Open or Closed.
    /// </summary>
    public enum SEEyelidState
    {
        NotSet,
        Open,
        Closed
    }
}
