using System;
using System.Runtime.InteropServices;
using SyreVan.EyeGaze.Desktop.SmartEye;

namespace DalraNo.GazeInput.SmartEye
{
    /// <summary>
    /// Called on connection and disconnection, with the context given to seInitialize.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void seCallback(IntPtr userContext);

    /// <summary>
    /// Called with the final result of a request that answered PENDING.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void seFunctionCallback(SEJsonRpcRequestResult result, IntPtr userContext);

    /// <summary>
    /// Called for each notification subscribed to; both strings are ANSI, the parameters JSON.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void seNotificationCallback(IntPtr notificationName, IntPtr jsonParams, IntPtr userContext);

    /// <summary>
    /// Types of the values in the tracker's data stream.
    /// </summary>
    public enum SEType
    {
        SEType_u8,
        SEType_u16,
        SEType_u32,
        SEType_s32,
        SEType_u64,
        SEType_f64,
        SEType_Point2D,
        SEType_Vect2D,
        SEType_Point3D,
        SEType_Vect3D,
        SEType_String,
        SEType_Vector,
        SEType_Struct,
        SEType_WorldIntersection,
        SEType_WorldIntersections,
        SEType_PacketHeader,
        SEType_SubPacketHeader,
        SEType_f32,
        SEType_Matrix3x3,
        SEType_Matrix2x2,
        SEType_Quaternion,
    }

    public enum SEReflexReductionMode
    {
        Off,
        On,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SEVect3D
    {
        public double x;
        public double y;
        public double z;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SEPoint3D
    {
        public double x;
        public double y;
        public double z;
    }

    public static class SEMathEx
    {
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        /// <summary>
        /// Rotates v by angle radians about the x axis (right-handed).
        /// </summary>
        public static SEVect3D RotateAboutXAxis(SEVect3D v, double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new SEVect3D { x = v.x, y = v.y * c - v.z * s, z = v.y * s + v.z * c };
        }

        /// <summary>
        /// Rotates v by angle radians about the y axis (right-handed).
        /// </summary>
        public static SEVect3D RotateAboutYAxis(SEVect3D v, double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new SEVect3D { x = v.x * c + v.z * s, y = v.y, z = -v.x * s + v.z * c };
        }

        /// <summary>
        /// Where the line through point along direction meets the plane; null when they are
        /// parallel.
        /// </summary>
        public static SEVect3D? LineIntersection(SEPlane plane, SEVect3D point, SEVect3D direction)
        {
            var denominator = Dot(direction, plane.Normal);
            if (Math.Abs(denominator) < 1e-12)
                return null;
            var offset = new SEVect3D { x = plane.Point.x - point.x, y = plane.Point.y - point.y, z = plane.Point.z - point.z };
            var t = Dot(offset, plane.Normal) / denominator;
            return new SEVect3D { x = point.x + t * direction.x, y = point.y + t * direction.y, z = point.z + t * direction.z };
        }

        private static double Dot(SEVect3D a, SEVect3D b) => a.x * b.x + a.y * b.y + a.z * b.z;
    }
}
