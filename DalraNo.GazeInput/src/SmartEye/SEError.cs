/*
 * Names the uint error codes that SEJsonRpc.seParseSEErrorId returns when it turns a request
 * result into an SEError, with Success at zero and the other codes grouped by subsystem into
 * numeric blocks. Casting a raw uint to SEError never fails, so a value with no member here still
 * comes through as an unnamed SEError, and Enum.IsDefined tells the two apart.
 */
namespace DalraNo.GazeInput.SmartEye
{
    /// <summary>
    /// The underlying type has to be uint, not the default int, because the JsonRpc members and
    /// UndefinedError exceed int.MaxValue (2147483647) and would not compile as int constants. It
    /// also fixes the width at the 32 bits the seParseSEErrorId import returns.
    /// </summary>
    public enum SEError : uint
    {
        /// <summary>
        /// Zero is also default(SEError), so an SEError field or array slot that was never assigned
        /// reads as Success.
        /// </summary>
        Success = 0,

        /// <summary>
        /// Each block starts at a multiple of 4096, for example 8192 = 2 × 4096 and 12288 = 3 ×
        /// 4096. Codes inside a block are not contiguous (12293 jumps to 12305), so step through
        /// Enum.GetValues instead of incrementing a value.
        /// </summary>
        SystemDefaultError = 8192,
        SystemBusy = 8193,
        SystemNotImplemented = 8194,
        SystemNotInTrackingState = 8195,
        SystemNotInIdleState = 8196,
        SystemOperationTimeout = 8197,

        GazeCalibrationDefaultError = 12288,
        GazeCalibrationNotInitialized = 12289,
        GazeCalibrationCollecting = 12290,
        GazeCalibrationCalibrationPointNotFoundInWorldModel = 12291,
        GazeCalibrationCollectionDoesNotExist = 12292,
        GazeCalibrationCollectingAutomatic = 12293,

        GazeCalibrationNotEnoughCalibrationData = 12305,
        GazeCalibrationNoFixationInCollection = 12306,
        GazeCalibrationCalibrationCouldNotBeSolved = 12307,
        GazeCalibrationCanceled = 12308,
        GazeCalibrationCalibrationError = 12309,

        LoggingDefaultError = 16384,
        LoggingSetFileNotFound = 16385,
        LoggingSetFileEmpty = 16386,
        LoggingSetSpecificationNoLogFound = 16387,

        LoggingStartNoLogfileDefined = 16417,

        LoggingStopNotStarted = 16449,

        LoggingDirectoryNotValid = 16450,

        ProfileDefaultError = 20480,
        ProfileLoadFileNotFound = 20481,
        ProfileSaveEmptyFilename = 20482,
        ProfileFailedToReadFile = 20483,
        ProfileOnlyGazeCalibration = 20484,
        ProfileFailedToWriteFile = 20485,
        ProfileLoadTracking = 20486,
        ProfileDirectoryNotValid = 20487,
        ProfileRefinderMissing = 20488,

        TrackingDefaultError = 24576,
        TrackingStartFailed = 24577,
        TrackingStopFailed = 24609,
        TrackingStartAlreadyTracking = 24610,
        TrackingStopNoOngoingTracking = 24611,

        ImageSourceDefaultError = 28672,
        ImageSourceSetRecordingFailed = 28673,
        ImageSourceSetCamerasFailed = 28674,
        ImageSourceGetCameraImageIndexOutOfBounds = 28675,
        ImageSourceSetFileEmpty = 28676,
        ImageSourceCamerasNotAvailable = 28677,
        ImageSourceSetRecordingCouldNotFindRecording = 28678,

        RecordingDefaultError = 32768,
        RecordingSetFileFailed = 32769,
        RecordingStartNoFileSet = 32770,
        RecordingStartAlreadyRecording = 32771,
        RecordingStopNotRecording = 32772,
        RecordingDirectoryNotValid = 32773,
        RecordingNotSupported = 32774,

        RecordingUnknownCompressionType = 32775,

        RecordingFileSizeLimitReached = 32776,

        DataStreamDefaultError = 40960,
        DataStreamUDPOpenFailed = 40961,
        DataStreamUDPCloseFailed = 40962,
        DataStreamTCPOpenFailed = 40963,
        DataStreamTCPCloseFailed = 40964,
        DataStreamTCPAlreadyOpen = 40965,
        DataStreamTCPDoesNotExist = 40966,
        DataStreamUDPAlreadyOpen = 40967,
        DataStreamUDPDoesNotExist = 40968,

        WorldModelDefaultError = 45056,
        WorldModelGetFailed = 45057,
        WorldModelSetFailed = 45058,
        WorldModelLoadFailed = 45059,

        ChessboardDefaultError = 49152,
        ChessboardNoLicense = 49153,
        ChessboardTrackingNotActive = 49154,

        FaceIdDefaultError = 53248,
        FaceIdNoLicense = 53249,
        FaceIdNotInitialized = 53250,
        FaceIdAlreadyInitialized = 53251,
        FaceIdBadDescriptorLength = 53252,
        FaceIdBadCameraCount = 53253,
        FaceIdMaxFaceIdPosesTooLarge = 53254,
        FaceIdMaxSetSizeReached = 53255,
        FaceIdEmptySet = 53256,
        FaceIdPoseNotAdded = 53257,

        FaceIdPoseNotMatched = 53264,
        FaceIdInvalidFaceId = 53265,

        KeyDefaultError = 57344,
        KeyAlreadyReleased = 57345,
        KeyAlreadyPressed = 57346,

        PlaybackDefaultError = 61440,
        PlaybackPauseFailed = 61441,
        PlaybackResumeFailed = 61442,
        PlaybackSetPositionFailed = 61443,
        PlaybackSetStartStopPositionFailed = 61444,

        NotificationDefaultError = 65536,
        NotificationSubscribeAlreadySubscribing = 65537,
        NotificationUnsubscribeNotSubscribing = 65538,

        /// <summary>
        /// From here on the blocks start at multiples of 65536 instead: 65536 × 2 = 131072 and
        /// 65536 × 3 = 196608.
        /// </summary>
        CameraGPIOFailed = 131072,
        CameraGPIONoExclusiveAccess = 131073,

        UsbSpeedInvalidCameraType = 196608,
        UsbSpeedInvalidCameraId = 196609,

        /// <summary>
        /// These values lie just below 2^32 because they are negative 32-bit numbers read as uint:
        /// 4294934596 is 4294967296 − 32700, so an int of −32700 reinterpreted as uint lands on
        /// this member.
        /// </summary>
        JsonRpcParsingError = 4294934596,
        JsonRpcInternalError = 4294934693,
        JsonRpcInvalidParams = 4294934694,
        JsonRpcMethodNotFound = 4294934695,
        JsonRpcInvalidRequest = 4294934696,
        JsonRpcTooFewParams = 4294935292,
        JsonRpcServerNotInitialized = 4294935293,
        JsonRpcWrongVersion = 4294935294,

        JsonRpcCallFailed = 4294935295,

        JsonRpcDefaultError = 4294935296,

        /// <summary>
        /// 0xFFFFFFFF is uint.MaxValue, the same bit pattern as an int of −1.
        /// </summary>
        UndefinedError = (0xFFFFFFFF)
    }
}
