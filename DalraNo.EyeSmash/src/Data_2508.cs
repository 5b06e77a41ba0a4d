using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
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
    /// Root-mean-square distance between consecutive gaze samples within each dwell, measuring
    /// jitter rather than offset from the target.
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

    /// <summary>
    /// Sets the accuracy fields from the hits, each a place (0 to 8, the 3x3 screen grid read
    /// row by row) and the distance from where the gaze rested to the target's centre, and from
    /// the gaze samples of each dwell in order. A place with no hits gets NaN.
    /// </summary>
    internal void SetAccuracy(IList<(int Place, double Distance)> hits, IEnumerable<IList<Point>> dwells)
    {
        var distances = hits.Select(h => h.Distance).ToList();
        AverageSpatialAccuracy = distances.Count == 0 ? double.NaN : distances.Average();
        SpatialAccuracyStdDev = distances.Count == 0 ? double.NaN
            : Math.Sqrt(distances.Average(d => (d - AverageSpatialAccuracy) * (d - AverageSpatialAccuracy)));

        double At(int place)
        {
            var here = hits.Where(h => h.Place == place).Select(h => h.Distance).ToList();
            return here.Count == 0 ? double.NaN : here.Average();
        }
        TopLeftCornerAccuracy = At(0);
        TopEdgeAccuracy = At(1);
        TopRightCornerAccuracy = At(2);
        LeftEdgeAccuracy = At(3);
        CenterAccuracy = At(4);
        RightEdgeAccuracy = At(5);
        BottomLeftCornerAccuracy = At(6);
        BottomEdgeAccuracy = At(7);
        BottomRightCornerAccuracy = At(8);

        // Never across the jump from one dwell to the next.
        var steps = dwells.SelectMany(d => d.Zip(d.Skip(1), (a, b) => (b - a).LengthSquared)).ToList();
        SampleToSampleRMS = steps.Count == 0 ? double.NaN : Math.Sqrt(steps.Average());
    }
}
