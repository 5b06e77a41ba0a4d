/*
 * Carries session, user, device and display settings as public fields; [JsonInclude] is needed
 * because System.Text.Json skips fields otherwise.
 */
using System;
using System.Text.Json.Serialization;

namespace DalraNo.AbilityDrive.Messages
{
    public class ADMetrics_2110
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
        /// A string rather than the DriveLayout enum, so the JSON holds whatever text is assigned.
        /// </summary>
        [JsonInclude]
        public string DriveLayout;
        [JsonInclude]
        public string ShowMode;
    }
}
