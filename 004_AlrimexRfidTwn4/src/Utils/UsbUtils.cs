using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Alrimex.Rfid.Twn4.Utils
{
    /// <summary>
    /// Finds the serial ports of USB devices in the Windows registry.
    /// </summary>
    public class UsbUtils
    {
        public class Device
        {
            public string Name { get; set; } = "";
            public string Port { get; set; } = "";
        }

        /// <summary>
        /// Serial ports of the USB devices whose instance id carries the given VID and PID
        /// (e.g. "VID_09D8", "PID_0420"); null when there is none.
        /// </summary>
        public static List<Device>? GetUsbSerialPorts(string vid, string pid)
        {
            var result = new List<Device>();
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Enum\USB\{vid}&{pid}");
                foreach (var instanceName in key?.GetSubKeyNames() ?? [])
                {
                    using var instance = key!.OpenSubKey(instanceName);
                    using var parameters = instance?.OpenSubKey("Device Parameters");
                    if (parameters?.GetValue("PortName") is string port)
                    {
                        result.Add(new Device { Name = instance!.GetValue("FriendlyName") as string ?? port, Port = port });
                    }
                }
            }

            return result.Any() ? result : null;
        }
    }
}
