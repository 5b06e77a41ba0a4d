/*
 * Unit tests for the gaze input code: the gain filter's smoothing and saccade reset, conversion
 * between scaled and screen coordinates, the static frame-rate and jitter measure, SmartEye
 * trackbox projection and plane intersection, and the TimeoutAfter task extension. Measure keeps
 * static state, so its test calls Calculate first to drop samples counted before it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalraNo.GazeInput;
using DalraNo.GazeInput.Metrics;
using DalraNo.GazeInput.SmartEye;
using SyreVan.EyeGaze.Desktop.SmartEye;
using Xunit;

namespace DalraNo.Tests
{
    public class GainFilterTests
    {
        private static GazeEventArgs Scaled(double x, double y, EyeDetectionStatus eyes = EyeDetectionStatus.TwoEyes)
            => new GazeEventArgs(x, y, 0, true, eyes);

        [Fact]
        public void SmoothsSmallMovesAndResetsOnSaccades()
        {
            var filter = new GainFilter { Gain = 0.1, SaccadeDistance = 0.1 };
            // The first point is a jump from the origin, so it passes unchanged.
            Assert.Equal(0.5, filter.Update(Scaled(0.5, 0.5)).Scaled.X, 6);
            // The move of about 0.1 is within SaccadeDistance, so the output goes a tenth of the
            // way: 0.5 + 0.1 × (0.6 − 0.5) = 0.51.
            Assert.Equal(0.51, filter.Update(Scaled(0.6, 0.5)).Scaled.X, 6);
            // About 0.56 from (0.51, 0.5), beyond SaccadeDistance, so both axes jump straight to
            // the new point.
            var jumped = filter.Update(Scaled(0.9, 0.9));
            Assert.Equal(0.9, jumped.Scaled.X, 6);
            Assert.Equal(0.9, jumped.Scaled.Y, 6);
        }

        [Fact]
        public void PassesThroughWhenNoEyesAreSeen()
        {
            var filter = new GainFilter { Gain = 0.1, SaccadeDistance = 0.1 };
            filter.Update(Scaled(0.5, 0.5));
            var noEyes = filter.Update(Scaled(0.55, 0.5, EyeDetectionStatus.NoEyes));
            Assert.Equal(0.55, noEyes.Scaled.X, 6);
            Assert.Equal(EyeDetectionStatus.NoEyes, noEyes.Eyes);
            // The filter state was left alone, so the next point still moves from 0.5.
            Assert.Equal(0.505, filter.Update(Scaled(0.55, 0.5)).Scaled.X, 6);
        }

        [Fact]
        public void ThrowsOnNull()
        {
            // Assert.Throws matches the exact type, so Update must throw ArgumentException itself;
            // a derived ArgumentNullException would fail.
            Assert.Throws<ArgumentException>(() => new GainFilter().Update(null));
        }
    }

    public class GazeEventArgsTests
    {
        [Fact]
        public void ConvertsBetweenScaledAndScreenPoints()
        {
            var bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            // The fourth argument marks the coordinates as scaled (true) or as screen pixels
            // (false).
            var scaled = new GazeEventArgs(0.5, 0.25, 7, true, EyeDetectionStatus.OneEye);
            Assert.Equal(bounds.Left + bounds.Width * 0.5, scaled.Screen.X, 6);
            Assert.Equal(bounds.Top + bounds.Height * 0.25, scaled.Screen.Y, 6);

            // A quarter of the way across and on the bottom edge of the primary screen map back to
            // 0.25 and 1.0.
            var screen = new GazeEventArgs(bounds.Left + bounds.Width / 4.0, bounds.Top + bounds.Height, 7, false, EyeDetectionStatus.TwoEyes);
            Assert.Equal(0.25, screen.Scaled.X, 6);
            Assert.Equal(1.0, screen.Scaled.Y, 6);
            Assert.Equal(screen.Screen, screen.Clone().Screen);
        }
    }

    public class MeasureTests
    {
        [Fact]
        public void CountsSamplesAndTimesThemByArrival()
        {
            void Tick(long timestamp) => Measure.Tick(this, new GazeEventArgs(0.5, 0.5, timestamp, true, EyeDetectionStatus.TwoEyes));
            var outer = System.Diagnostics.Stopwatch.StartNew();
            // Only the three ticks below fall between this call and the next; outer and inner
            // bracket that window from outside and inside to bound FPS.
            Measure.Calculate();
            var inner = System.Diagnostics.Stopwatch.StartNew();
            // The samples' own timestamps, here on mixed clocks, are not used.
            var ticking = System.Diagnostics.Stopwatch.StartNew();
            Tick(0);
            Thread.Sleep(100);
            Tick(1_000_000_000_000);
            Tick(5);
            var ticked = ticking.Elapsed.TotalMilliseconds;
            Thread.Sleep(100);
            var shortest = inner.Elapsed.TotalSeconds;
            Measure.Calculate();
            var longest = outer.Elapsed.TotalSeconds;

            // Three samples over the time between the two calculations.
            Assert.InRange(Measure.FPS, 3 / longest, 3 / shortest);
            // Gaps of about 100 ms and about 0: each half their difference away from the mean.
            Assert.InRange(Measure.JitterAverage, 45, ticked / 2);
            // With only two gaps, both sit equally far from their mean, so the largest deviation
            // equals the average.
            Assert.Equal(Measure.JitterAverage, Measure.JitterMaximum, 6);

            // Nothing since the last calculation.
            Measure.Calculate();
            Assert.Equal(0, Measure.FPS);
            Assert.Equal(0, Measure.JitterMaximum);
        }
    }

    public class SmartEyeTests
    {
        [Fact]
        public void ProjectsEyesOntoTheTrackboxAtTheirDepth()
        {
            // Half the width and height of a 29.1 by 23.6 degree field at 0.65 deep: an eye on the
            // axis maps to 0.5, one a quarter-width to the right to 0.75, and one at +halfHeight
            // to 0, so y grows downward.
            var depth = 0.65;
            var halfWidth = depth * Math.Tan(29.1 / 2 * Math.PI / 180);
            var halfHeight = depth * Math.Tan(23.6 / 2 * Math.PI / 180);
            SETrackableArea.ProjectOntoNormalizedPlane(
                new SEPoint3D { z = depth }, new SEPoint3D { x = halfWidth / 2, y = halfHeight, z = depth },
                out var left, out var right);

            Assert.Equal(0.5, left.X, 6);
            Assert.Equal(0.5, left.Y, 6);
            Assert.Equal(0.75, right.X, 6);
            Assert.Equal(0.0, right.Y, 6);
        }

        [Fact]
        public void LineIntersectionIsNullWhenParallel()
        {
            var plane = new SEPlane { Point = new SEVect3D { z = 1 }, Normal = new SEVect3D { z = 1 } };
            // A line along x stays at z = 0 and never meets the plane z = 1, while the line toward
            // (2, 0, 1) meets it at x = 2.
            Assert.Null(SEMathEx.LineIntersection(plane, new SEVect3D(), new SEVect3D { x = 1 }));
            Assert.Equal(2, SEMathEx.LineIntersection(plane, new SEVect3D(), new SEVect3D { x = 2, z = 1 }).Value.x, 6);
        }
    }

    public class TaskExtensionsTests
    {
        [Fact]
        public async Task TimeoutAfterPassesTheResultOrTimesOut()
        {
            Assert.Equal(3, await Task.FromResult(3).TimeoutAfter(1000));

            var never = new TaskCompletionSource<int>().Task;
            // The task never completes, so after 50 ms TimeoutAfter throws TimeoutException.
            await Assert.ThrowsAsync<TimeoutException>(() => never.TimeoutAfter(50));

            var failing = Task.FromException<int>(new InvalidOperationException());
            // A fault of the awaited task comes out wrapped in AggregateException, with the
            // original as InnerException; ThrowsAsync also matches the exact type.
            var wrapped = await Assert.ThrowsAsync<AggregateException>(() => failing.TimeoutAfter(1000));
            Assert.IsType<InvalidOperationException>(wrapped.InnerException);
        }
    }
}
