/*
 * Checks the accuracy figures Data_2508.SetAccuracy derives from two inputs: hits given as (place,
 * error) pairs, and runs of gaze points whose steps give the sample-to-sample RMS. A place with no
 * hit, or input with no step at all, comes out NaN.
 */
using System;
using System.Windows;
using DalraNo.EyeSmash;
using Xunit;

namespace DalraNo.Tests
{
    public class EyeSmashTests
    {
        [Fact]
        public void RecordsAccuracyOverallByPlaceAndBetweenSamples()
        {
            var record = new Data_2508();
            record.SetAccuracy(new[] { (0, 10.0), (0, 20.0), (4, 30.0), (8, 40.0) },
                new[] { new[] { new Point(0, 0), new Point(3, 4) }, new[] { new Point(90, 90), new Point(90, 90), new Point(90, 102) } });

            // The mean of 10, 20, 30 and 40 is 25; the deviations of ±5 and ±15 square to 500, and
            // dividing by all four hits gives 125.
            Assert.Equal(25, record.AverageSpatialAccuracy, 6);
            Assert.Equal(Math.Sqrt(125), record.SpatialAccuracyStdDev, 6);
            // Place 0 averages its two hits, 10 and 20, while places 4 and 8 are read back as
            // center and bottom-right.
            Assert.Equal(15, record.TopLeftCornerAccuracy, 6);
            Assert.Equal(30, record.CenterAccuracy, 6);
            Assert.Equal(40, record.BottomRightCornerAccuracy, 6);
            Assert.True(double.IsNaN(record.TopEdgeAccuracy));
            // Steps of 5, 0 and 12, not the jump between the dwells: sqrt((25 + 0 + 144) / 3).
            Assert.Equal(Math.Sqrt(169 / 3.0), record.SampleToSampleRMS, 6);
        }

        [Fact]
        public void NoHitsLeaveTheAccuracyUnknown()
        {
            var record = new Data_2508();
            // A single point and an empty run give no step between samples, so even the RMS is
            // NaN.
            record.SetAccuracy(new (int, double)[0], new[] { new[] { new Point(1, 1) }, new Point[0] });
            Assert.True(double.IsNaN(record.AverageSpatialAccuracy));
            Assert.True(double.IsNaN(record.SpatialAccuracyStdDev));
            Assert.True(double.IsNaN(record.SampleToSampleRMS));
        }
    }
}
