/*
 * Maps left and right eye positions into 0..1 coordinates across the camera's field of view at the
 * eyes' average depth. Width and height at that depth are double the x or y of LineIntersection's
 * result for the half-angle field-of-view edges, with fixed estimates when the result is missing
 * or zero.
 */
using System;
using System.Windows;
using DalraNo.GazeInput.SmartEye;

namespace SyreVan.EyeGaze.Desktop.SmartEye
{
    public static class SETrackableArea
    {
        private static readonly SEVect3D _cameraDirection = new SEVect3D { z = 1.0 };
        /// <summary>
        /// Static readonly fields initialize in text order, so _cameraDirection must stay above
        /// these two; the angle constants are compile-time and may follow.
        /// </summary>
        private static readonly SEVect3D _verticalFOVEdge = SEMathEx.RotateAboutXAxis(_cameraDirection, SEMathEx.ToRadians(_verticalFOV * 0.5));
        private static readonly SEVect3D _horizontalFOVEdge = SEMathEx.RotateAboutYAxis(_cameraDirection, SEMathEx.ToRadians(_horizontalFOV * 0.5));

        private const double _verticalFOV = 23.6;
        private const double _horizontalFOV = 29.1;
        private const double _trackboxWidthEstimate = 0.35;
        private const double _trackboxHeightEstimate = 0.30;
        public const double TrackboxRangeEstimate = 0.60;
        public const double OptimumDistance = 0.65;

        public static void ProjectOntoNormalizedPlane(SEPoint3D left, SEPoint3D right, out Point normalizedLeft, out Point normalizedRight)
        {
            double centerZ = (left.z + right.z) * 0.5;
            SEPlane projectionPlane = new SEPlane { Point = new SEVect3D { z = centerZ }, Normal = _cameraDirection };
            SEVect3D? result;

            result = SEMathEx.LineIntersection(projectionPlane, new SEVect3D(), _horizontalFOVEdge);
            double width = result != null && result.Value.x != 0 ? Math.Abs(result.Value.x) * 2.0 : _trackboxWidthEstimate;
            result = SEMathEx.LineIntersection(projectionPlane, new SEVect3D(), _verticalFOVEdge);
            double height = result != null && result.Value.y != 0 ? Math.Abs(result.Value.y) * 2.0 : _trackboxHeightEstimate;

            // x = -width/2 maps to 0 and +width/2 to 1, and Y is flipped. Example: width 0.3 and
            // left.x 0.075 give 0.75.
            normalizedLeft = new Point((left.x + width * 0.5) / width, 1 - (left.y + height * 0.5) / height);
            normalizedRight = new Point((right.x + width * 0.5) / width, 1 - (right.y + height * 0.5) / height);
        }
    }
}
