using Alrimex.Rfid.Common.Desfire;
using Alrimex.Rfid.Twn4.Data;
using System;
using System.Text;

namespace Alrimex.Rfid.Twn4.Utils
{
    static class Twn4Convertor
    {
        /// <summary>
        /// Convert byte array to fixed hexa number of
        /// 2 hex digits per byte, allways
        /// </summary>
        public static string ToTwn4Hex(this byte[] buffer)
        {
            var res = new StringBuilder(buffer.Length * 2);

            foreach (var b in buffer)
                res.AppendFormat("{0:X2}", b);

            return res.ToString();
        }

        /// <summary>
        /// Convert byte array to variable hexa number of
        /// 2 hex digits length of data followed by n bytes in hex
        /// </summary>
        public static string ToTwn4HexVariableArray(this byte[] buffer)
        {
            return buffer.Length.ToString("X2") + ToTwn4Hex(buffer);
        }

        /// <summary>
        /// formats a byte as a 2 hexa digit
        /// </summary>
        public static string ToTwn4Byte(this byte value)
        {
            return value.ToString("X2");
        }

        /// <summary>
        /// formats an integer as a 2 hexa digit
        /// </summary>
        public static string ToTwn4Byte(this int value)
        {
            // Only the low byte is kept, so 0x1FF prints "FF".
            return (value & 0xff).ToString("X2");
        }

        /// <summary>
        /// formats an unsigned short as a 4 hexa digit
        /// </summary>
        public static string ToTwn4Hex(this ushort value)
        {
            return (value & 0xff).ToString("X2") + ((value >> 8) & 0xff).ToString("X2");
        }

        /// <summary>
        /// formats an unsigned integer as a 8 hexa digit
        /// </summary>
        public static string ToTwn4UInt32(this uint value)
        {
            return (value & 0xff).ToString("X2") + ((value >> 8) & 0xff).ToString("X2") + ((value >> 16) & 0xff).ToString("X2") + ((value >> 24) & 0xff).ToString("X2");
        }

        /// <summary>
        /// formats an integer as a 8 hexa digit
        /// </summary>
        public static string ToTwn4UInt32(this int value)
        {
            return ToTwn4UInt32((uint)value);
        }



        public static string ToTwn4Hex(this DesfireKey.KeyTypes type) => ToTwn4UInt32((int)type);
        public static string ToTwn4Hex(this DesfireCommunicationSettings settings) => ((int)settings).ToTwn4Byte();

    }

}
