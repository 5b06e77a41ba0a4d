/*
 * Holds one set of performance readings tagged with session, user and device. System.Text.Json
 * ignores public fields by default, so each field carries [JsonInclude] to be serialized.
 */
using System;
using System.Text.Json.Serialization;

namespace DalraNo.AbilityDrive.Messages
{
    public class ADPerfMetrics_2207
    {
        [JsonInclude]
        public Guid SessionId;
        [JsonInclude]
        public string UserId;
        [JsonInclude]
        public string GazeDevice;
        [JsonInclude]
        public string DeviceModel;
        /// <summary>
        /// The readings are doubles and serialize as plain JSON numbers.
        /// </summary>
        [JsonInclude]
        public double APM;
        [JsonInclude]
        public double Jitter;
        [JsonInclude]
        public double FPS;
        [JsonInclude]
        public double CPU;
        [JsonInclude]
        public double FreeMem;
    }
}
