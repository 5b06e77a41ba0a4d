// Part of the stand-in for the Reflecta library, which no registry serves. Lists the serial
// ports of USB devices by vendor id from the Windows registry. A serial device without a vendor
// id, such as the pseudo-terminal of the ADT board stand-in, is added through the REFLECTA_PORT
// environment variable.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Microsoft.Win32;

namespace Reflecta
{
    public class PortDetails
    {
        public string ComName { get; set; }
        public string DeviceId { get; set; }
    }

    public static class WindowsComPorts
    {
        public const string PortSetting = "REFLECTA_PORT";

        /// <summary>
        /// Present serial ports of USB devices whose id starts with vid (e.g. "VID_2341"), keyed by
        /// port name.
        /// </summary>
        public static Dictionary<string, PortDetails> ListComPorts(string vid)
        {
            var ports = new Dictionary<string, PortDetails>();
            var extra = Environment.GetEnvironmentVariable(PortSetting);
            if (!string.IsNullOrEmpty(extra))
                ports[extra] = new PortDetails { ComName = extra, DeviceId = PortSetting };

            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return ports;
            var present = SerialPort.GetPortNames();
            using (var usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
            {
                foreach (var device in usb?.GetSubKeyNames().Where(n => n.StartsWith(vid, StringComparison.OrdinalIgnoreCase)) ?? Enumerable.Empty<string>())
                    using (var deviceKey = usb.OpenSubKey(device))
                        foreach (var instance in deviceKey.GetSubKeyNames())
                            using (var parameters = deviceKey.OpenSubKey(instance + @"\Device Parameters"))
                            {
                                var port = parameters?.GetValue("PortName") as string;
                                if (port != null && present.Contains(port))
                                    ports[port] = new PortDetails { ComName = port, DeviceId = device + @"\" + instance };
                            }
            }
            return ports;
        }
    }
}
