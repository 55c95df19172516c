/*
 * Lists the USB-connected card reader devices; ConfigurationVM keeps only each one's Name.
 */
using System.Collections.Generic;
using TWN4Library.Communication;

namespace Usbdrv
{
    public class CardReaderFactory
    {
        public static IEnumerable<Device> GetDevices()
        {
            return USBPort.GetUSBPorts();
        }
    }
}
