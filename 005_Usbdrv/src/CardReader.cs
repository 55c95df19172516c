/*
 * Card reader wrapper holding one TWN4Device; InitDevice must bind it to a USB device before the
 * port members are usable.
 */
namespace Usbdrv
{
    public class CardReader : IReader
    {
        private TWN4Device _device;

        public CardReader()
        {
            _device = new TWN4Device();
        }

        public void InitDevice(TWN4Library.Communication.Device device)
        {
            _device.SetActiveDevice(device);
        }

        public IDevice Device => _device;
    }
}
