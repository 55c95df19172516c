/*
 * Holds one settable device name.
 */
namespace Usbdrv
{
    public class BluetoothReaderSettings
    {
        public string DeviceName { get; set; }
    }
}
