using System.Collections.Generic;

namespace Usbdrv
{
    /// <summary>
    /// Buffers of the GATT exchange: MTOH (mobile to host) holds the request being received, HTOM
    /// (host to mobile) the reply to send and HTOM_IND its first bytes for the indication.
    /// </summary>
    public class GattDB
    {
        public List<byte> MTOH_DATA { get; } = new List<byte>();
        public List<byte> HTOM_DATA { get; } = new List<byte>();
        public List<byte> HTOM_IND { get; } = new List<byte>();

        /// <summary>
        /// Appends a value written by the mobile; the command characteristic and then the data
        /// characteristics arrive in the order of the request's bytes.
        /// </summary>
        internal void FetchMTOHData(CharacteristicHandle handle, byte[] value, bool isCmd)
        {
            lock (MTOH_DATA)
            {
                MTOH_DATA.AddRange(value);
            }
        }

        public void ClearHeliosData()
        {
            HTOM_DATA.Clear();
            HTOM_IND.Clear();
        }

        public void ClearMobileData()
        {
            lock (MTOH_DATA)
            {
                MTOH_DATA.Clear();
            }
        }
    }
}
