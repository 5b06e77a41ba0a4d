// Stand-in for DirectShowLib (the .NET declarations of Windows' DirectShow), which no registry
// serves: only the members this project calls. DsDevice lists the devices the host offers to
// DirectShow through the system device enumerator; where there is no DirectShow (this Linux
// machine) the list is empty.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    }

    public class DsDevice : IDisposable
    {
        private DsDevice(IMoniker moniker, string name, string devicePath)
        {
            Mon = moniker;
            Name = name;
            DevicePath = devicePath;
        }

        public IMoniker Mon { get; private set; }
        public string Name { get; }
        public string DevicePath { get; }

        public static DsDevice[] GetDevicesOfCat(Guid category)
        {
            var devices = new List<DsDevice>();
            // DirectShowLib lets a failing enumerator creation or a failing HRESULT surface as an
            // exception. This stub instead returns an empty array when COM or DirectShow is
            // missing and when CreateClassEnumerator returns any nonzero code.
            try
            {
                var enumerator = (ICreateDevEnum)new SystemDeviceEnum();
                if (enumerator.CreateClassEnumerator(category, out var monikers, 0) != 0 || monikers == null)
                    return devices.ToArray();
                var one = new IMoniker[1];
                while (monikers.Next(1, one, IntPtr.Zero) == 0)
                {
                    var moniker = one[0];
                    moniker.GetDisplayName(null, null, out var path);
                    devices.Add(new DsDevice(moniker, FriendlyName(moniker), path));
                }
                Marshal.ReleaseComObject(monikers);
            }
            catch (Exception e) when (e is COMException || e is NotSupportedException || e is PlatformNotSupportedException
                                      || e is TypeLoadException || e is InvalidCastException || e is DllNotFoundException)
            {
                // No DirectShow on this host.
            }
            return devices.ToArray();
        }

        private static string FriendlyName(IMoniker moniker)
        {
            var bagId = typeof(IPropertyBag).GUID;
            moniker.BindToStorage(null, null, ref bagId, out var bagObject);
            var bag = (IPropertyBag)bagObject;
            try
            {
                return bag.Read("FriendlyName", out var value, IntPtr.Zero) == 0 ? value as string : null;
            }
            finally
            {
                Marshal.ReleaseComObject(bag);
            }
        }

        public void Dispose()
        {
            if (Mon != null)
                Marshal.ReleaseComObject(Mon);
            Mon = null;
        }
    }

    [ComImport, Guid("62BE5D10-60EB-11d0-BD3B-00A0C911CE86")]
    internal class SystemDeviceEnum { }

    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICreateDevEnum
    {
        [PreserveSig]
        int CreateClassEnumerator([In, MarshalAs(UnmanagedType.LPStruct)] Guid category, out IEnumMoniker enumerator, int flags);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertyBag
    {
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string propertyName, out object value, IntPtr errorLog);
    }
}
