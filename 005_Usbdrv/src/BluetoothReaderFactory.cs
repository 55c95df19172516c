/*
 * Finds adapters either as USB serial ports matched by vendor and product id strings, or as raw
 * USB devices matched by numeric ids.
 */
using System.Collections.Generic;
using Alrimex.Rfid.Twn4.Utils;

namespace Usbdrv
{
    public class BluetoothReaderFactory
    {
        public static IEnumerable<UsbUtils.Device> GetDevices()
        {
            return UsbUtils.GetUsbSerialPorts("VID_2458", "PID_0001");
        }

        public static IEnumerable<BleUsbUtils.Device> GetUSBDevices()
        {
            return BleUsbUtils.GetUSBDevices(0x2458, 0xFFFE);
        }
    }
}
