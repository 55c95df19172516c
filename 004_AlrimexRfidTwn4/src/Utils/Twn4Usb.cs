/*
 * Lists USB serial ports whose hardware IDs match the fixed TWN4 vendor and product ID strings, by
 * delegating the search to UsbUtils.
 */
using System.Collections.Generic;

namespace Alrimex.Rfid.Twn4.Utils
{
    public class Twn4Usb
    {
        private const string ElatecTwn4Vid = "VID_09D8";
        private const string ElatecTwn4Pid = "PID_0420";

        public static List<UsbUtils.Device> GetDevices()
        {
            return UsbUtils.GetUsbSerialPorts(ElatecTwn4Vid, ElatecTwn4Pid);
        }    
    }
}
