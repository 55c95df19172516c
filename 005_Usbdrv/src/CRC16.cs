/*
 * Computes a 16-bit CRC over a whole byte array, shifting each byte in most significant bit first,
 * bit by bit and without a lookup table.
 */
namespace Usbdrv
{
    /// <summary>
    /// CRC-16/CCITT-FALSE: polynomial 0x1021, initial value 0xFFFF, no reflection.
    /// </summary>
    public class CRC16
    {
        private const ushort Polynomial = 0x1021;
        private const ushort InitialValue = 0xFFFF;

        public ushort Calc(byte[] data)
        {
            // An empty array returns 0xFFFF, the initial value, unchanged.
            ushort crc = InitialValue;
            foreach (byte b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ Polynomial) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
