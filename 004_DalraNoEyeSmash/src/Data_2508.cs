using System;
using DalraNo.Telemetry;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalraNo.EyeSmash;

/// <summary>
/// Session record serialized with System.Text.Json, which skips public fields unless each carries
/// JsonInclude.
/// </summary>
public class Data_2508
{
    [JsonInclude] public Guid SessionId;
    [JsonInclude] public string AppName;
    [JsonInclude] public string AppVersion;
    [JsonInclude] public string UserId;
    [JsonInclude] public string DeviceInformation;
    /// <summary>
    /// Declared as String rather than string, which is the same System.String type.
    /// </summary>
    [JsonInclude] public String Location;
    [JsonInclude] public int Hits;
    [JsonInclude] public int Points;
    [JsonInclude] public double AverageSpatialAccuracy;
    [JsonInclude] public double SpatialAccuracyStdDev;
    /// <summary>
    /// Root-mean-square distance between consecutive gaze samples, measuring jitter rather than
    /// offset from the target.
    /// </summary>
    [JsonInclude] public double SampleToSampleRMS;
    /// <summary>
    /// Each region field holds accuracy measured only at that part of the screen, alongside the
    /// overall average.
    /// </summary>
    [JsonInclude] public double TopLeftCornerAccuracy;
    [JsonInclude] public double TopRightCornerAccuracy;
    [JsonInclude] public double BottomLeftCornerAccuracy;
    [JsonInclude] public double BottomRightCornerAccuracy;
    [JsonInclude] public double TopEdgeAccuracy;
    [JsonInclude] public double BottomEdgeAccuracy;
    [JsonInclude] public double LeftEdgeAccuracy;
    [JsonInclude] public double RightEdgeAccuracy;
    [JsonInclude] public double CenterAccuracy;
}
