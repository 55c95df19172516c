using System.Collections.Generic;

namespace Usbdrv
{
    public class BluetoothReaderFactory
    {
        public static IEnumerable<UsbUtils.Device> GetDevices()
        {
            return UsbUtils.GetUSBPorts("VID_2458", "PID_0001");
        }

        public static IEnumerable<UsbUtils.Device> GetUSBDevices()
        {
            return UsbUtils.GetUSBDevices(0x2458, 0xFFFE);
        }
    }
}
