// Stand-in for the MadWizard.WinUSBNet package, which is not served here: no WinUSB device is
// present on this machine, so none is listed.
namespace MadWizard.WinUSBNet
{
    public class USBDeviceInfo
    {
        public int VID { get; set; }
        public int PID { get; set; }
    }

    public class USBDevice
    {
        /// <summary>
        /// The WinUSB devices registered under the interface GUID.
        /// </summary>
        public static USBDeviceInfo[] GetDevices(string guidString)
        {
            return new USBDeviceInfo[0];
        }
    }
}
