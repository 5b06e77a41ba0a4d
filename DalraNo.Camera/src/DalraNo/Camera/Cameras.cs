/*
 * Lists the video input devices DirectShow reports, leaving out any whose name contains AIX850OEM.
 */
using DirectShowLib;
using System;
using System.Linq;
using System.Windows.Interop;

namespace DalraNo.Camera
{
    public static class Cameras
    {
        /// <summary>
        /// Enumerates anew on every read.
        /// </summary>
        public static DsDevice[] List { get
            {
                return DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice)
                    .Where(d => !d.Name.Contains("AIX850OEM")).ToArray();
            } }

        public static bool SuppressNoSystemResource;
    }
}
