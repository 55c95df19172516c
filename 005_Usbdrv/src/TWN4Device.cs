/*
 * Card reader device backed by a USB port. SetActiveDevice records the chosen device's name and
 * port and creates the port object, after which Connect opens that port and Disconnect closes it.
 * Until SetActiveDevice runs, the port object is null, so Connect, Com and IsOpen cannot be used.
 */
using System.Windows.Interop;
using TWN4Library.Communication;

namespace Usbdrv
{
    public class TWN4Device : IDevice
    {
        TWN4Library.Communication.USBPort _usbPort;
        private string _name;
        private string _port;

        public void SetActiveDevice(Device device)
        {
            _name = device.Name;
            _port = device.Port;

            _usbPort = new USBPort();
        }

        public void Connect()
        {
            _usbPort.Connect(_port);
        }

        public void Disconnect()
        {
            _usbPort.Disconnect();
        }

        public USBPort Com
        {
            get { return _usbPort; }
        }

        public string Name => _name;

        public bool IsOpen => _usbPort.IsOpen;
    }
}
