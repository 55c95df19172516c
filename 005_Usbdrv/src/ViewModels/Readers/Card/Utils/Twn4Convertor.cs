/*
 * Formats values as uppercase hex for reader commands: byte arrays give two digits per byte, and a
 * ushort gives its low byte first.
 */
using System.Text;

namespace Usbdrv.ViewModels.Readers.Card.Utils
{
    internal static class Twn4Convertor
    {
        public static string ToTwn4Hex(this byte[] buffer)
        {
            StringBuilder hex = new StringBuilder(buffer.Length * 2);
            foreach (byte b in buffer)
            {
                hex.AppendFormat("{0:X2}", b);
            }

            return hex.ToString();
        }

        public static string ToTwn4Hex(this ushort value)
        {
            // For 0x1234 the result is "3412".
            return ((value & 0xFF).ToString("X2")) + (((value >> 8) & 0xFF).ToString("X2"));
        }
    }
}
