/*
 * Sequential-layout pair of 3D vectors, a point and a normal, that defines a plane.
 */
using System.Diagnostics.Contracts;
using System.Runtime.InteropServices;
using System.Windows.Media.Media3D;
using DalraNo.GazeInput.SmartEye;

namespace SyreVan.EyeGaze.Desktop.SmartEye
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SEPlane
    {
        public          SEVect3D Point;
        public          SEVect3D Normal;
    }
}
