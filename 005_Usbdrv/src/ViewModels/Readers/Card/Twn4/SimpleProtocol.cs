/*
 * Converts between the reader's hex-text replies and byte arrays, and turns a set of application
 * TagType values into the 64-bit search mask of reader tag types. GetTagMask ORs together one
 * GetTagIdMask bit per matching reader type. BytesToHex renders IDs, with optional zero-trimming
 * and padding to a bit width.
 */
using System;
using System.Linq;

namespace Usbdrv.ViewModels.Readers.Card.Twn4
{
    public static class SimpleProtocol
    {
        /// <summary>
        /// Several application types share one reader type, so the three ISO14443A-based values set
        /// the same bit. An empty argument list, or types with no branch below, leave the mask at
        /// 0.
        /// </summary>
        public static ulong GetTagMask(params TagType[] tags)
        {
            bool CheckMask(TagType tag) => tags.Contains(tag);

            ulong tagMask = 0;

            if (CheckMask(TagType.TAGID_TYPE_ISO14443A) || CheckMask(TagType.TAGID_TYPE_ISO14443A_SEC) || CheckMask(TagType.TAGID_TYPE_MOBILEKEY))
            {
                tagMask |= GetTagIdMask(Twn4TagType.HFTAG_ISO14443A);
            }

            if (CheckMask(TagType.TAGID_TYPE_HID_CSN) || CheckMask(TagType.TAGID_TYPE_HID_PAC) || CheckMask(TagType.TAGID_TYPE_HID_PAC_RAW))
            {
                tagMask |= GetTagIdMask(Twn4TagType.HFTAG_HIDICLASS);
            }

            if (CheckMask(TagType.TAGID_TYPE_CEPAS))
            {
                tagMask |= GetTagIdMask(Twn4TagType.HFTAG_ISO14443B);
            }

            if (CheckMask(TagType.TAGID_TYPE_FELICA))
            {
                tagMask |= GetTagIdMask(Twn4TagType.HFTAG_FELICA);
            }

            if (CheckMask(TagType.TAGID_TYPE_SR))
            {
                tagMask |= GetTagIdMask(Twn4TagType.HFTAG_SRX);
            }

            if (CheckMask(TagType.TAGID_TYPE_EM41XX))
            {
                tagMask |= GetTagIdMask(Twn4TagType.LFTAG_EM4102);
            }

            if (CheckMask(TagType.TAGID_TYPE_HIDPROX))
            {
                tagMask |= GetTagIdMask(Twn4TagType.LFTAG_HIDPROX);
            }

            if (CheckMask(TagType.TAGID_TYPE_HITAG2))
            {
                tagMask |= GetTagIdMask(Twn4TagType.LFTAG_HITAG2);
            }

            return tagMask;
        }

        /// <summary>
        /// Codes 128-137 map to bits 32-41 and codes 64-87 to bits 0-23. Any other code gives 0.
        /// </summary>
        public static ulong GetTagIdMask(Twn4TagType tag)
        {
            if ((int)tag >= 128 && (int)tag <= 137)
            {
                // For example, code 130 gives 130 - 128 + 32 = 34, so only bit 34 is set.
                return (ulong)1 << ((int)tag - 128 + 32);
            }

            if ((int)tag >= 64 && (int)tag <= 87)
            {
                // For example, code 64 sets bit 0 and code 87 sets bit 23.
                return (ulong)1 << ((int)tag - 64);
            }

            return 0;
        }

        public static byte[] AsciToBytes(string ascii)
        {
            // Each byte takes two characters, so an odd length cannot be split; an empty string
            // gives an empty array.
            if ((ascii.Length & 1) == 1)
            {
                throw new Exception("ASCII data cannot have an odd number of digits");
            }
            byte[] bytes = new byte[ascii.Length >> 1];
            for (int i = 0; i < (ascii.Length >> 1); i++)
            {
                // The first character of each pair is the high nibble, so "0A1F" gives { 0x0A,
                // 0x1F }.
                bytes[i] = (byte)((GetHexVal(ascii[i << 1]) << 4)
                    + (GetHexVal(ascii[(i << 1) + 1])));
            }

            return bytes;
        }

        private static int GetHexVal(char hex)
        {
            // Digits ('0'..'9', all below ':') subtract '0'; other characters subtract '7', so 'A'
            // (65) - '7' (55) = 10 and 'F' gives 15.
            return hex - (hex < ':' ? '0' : '7');
        }

        public static string BytesToHex(byte[] bytes, int bitCount = -1)
        {
            string v = BitConverter.ToString(bytes).Replace("-", "");

            if (bitCount == -1)
            {
                return v;
            }

            // With a bit count, leading zeros are stripped and the string is padded back to
            // ceil(bitCount / 4) digits, so { 0x00, 0x0A, 0xBC } with 24 bits gives "000ABC".
            // Digits beyond that width are not cut off.
            int hexCount = (int)Math.Ceiling(bitCount / 4.0);
            return v.TrimStart('0').PadLeft(hexCount, '0');
        }
    }
}
