using BgApiDriver;

namespace Usbdrv
{
    /// <summary>
    /// The BLED112 driver with the GATT buffers and the current connection.
    /// </summary>
    public class BgApi2N : BgApi
    {
        public BgApi2N(string port) : base(port)
        {
        }

        public GattDB GattDb { get; } = new GattDB();

        /// <summary>
        /// Handle of the connected mobile, -1 when none.
        /// </summary>
        public int Connection { get; set; } = -1;
    }
}
