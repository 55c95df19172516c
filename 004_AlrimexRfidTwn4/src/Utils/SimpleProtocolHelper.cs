/*
 * Maps the application's TagType values onto TWN4 tag-type bits in a 64-bit mask. It also holds
 * older hex conversion helpers that are marked Obsolete.
 */
using System;
using System.Linq;

namespace Alrimex.Rfid.Twn4.Utils
{
    public static class SimpleProtocolHelper
    {

        /// <summary>
        /// Several TagTypes can share one reader bit: ISO14443A, ISO14443A_SEC and MOBILEKEY all
        /// set the ISO14443A bit. Duplicates do no harm because the bits are ORed together, and an
        /// empty array gives 0.
        /// </summary>
        public static ulong GetTagMask(params TagType[] tags)
        {

            ulong res = 0;
            if (CheckMask(TagType.TAGID_TYPE_ISO14443A) || CheckMask(TagType.TAGID_TYPE_ISO14443A_SEC) || CheckMask(TagType.TAGID_TYPE_MOBILEKEY))
            {
                res |= GetTagIdMask(Twn4TagType.HFTAG_ISO14443A);
            }
            if (CheckMask(TagType.TAGID_TYPE_HID_CSN) || CheckMask(TagType.TAGID_TYPE_HID_PAC) || CheckMask(TagType.TAGID_TYPE_HID_PAC_RAW))
            {
                res |= GetTagIdMask(Twn4TagType.HFTAG_HIDICLASS);
            }
            if (CheckMask(TagType.TAGID_TYPE_CEPAS))
            {
                res |= GetTagIdMask(Twn4TagType.HFTAG_ISO14443B);
            }
            if (CheckMask(TagType.TAGID_TYPE_FELICA))
            {
                res |= GetTagIdMask(Twn4TagType.HFTAG_FELICA);
            }
            if (CheckMask(TagType.TAGID_TYPE_SR))
            {
                res |= GetTagIdMask(Twn4TagType.HFTAG_SRX);
            }

            //-------------------------------
            if(CheckMask(TagType.TAGID_TYPE_EM41XX))
            {
                res |= GetTagIdMask(Twn4TagType.LFTAG_EM4102);
            }
            if (CheckMask(TagType.TAGID_TYPE_HIDPROX))
            {
                res |= GetTagIdMask(Twn4TagType.LFTAG_HIDPROX);
            }

            if(CheckMask(TagType.TAGID_TYPE_HITAG2))
            {
                res |= GetTagIdMask(Twn4TagType.LFTAG_HITAG2);
            }
            return res;

            // This local function captures the params array, so each check is a linear Contains
            // over the requested tags.
            bool CheckMask(TagType tag) => tags.Contains(tag);
        }

        public static ulong GetTagIdMask(Twn4TagType tag)
        {
            if ((int)tag >= 0x80 && (int)tag <= 0x89)
            {                                                  // use upper 32 bit if index is from 0x80 (eTagMap_LfTagFirst)
                // HF types 0x80..0x89 go to bits 32 and up, e.g. 0x81 gives bit 33.
                return 1UL << ((int)tag - 0x80 + 32); // and exceeds than 31 (0x7f - 0x80)
            }

            if ((int)tag >= 0x40 && (int)tag <= 0x57)
            {                                                  // use lower 32 bit if index is from 0x40 (eTagMap_HfTagFirst)
                // LF types 0x40..0x57 go to bits 0 to 23, e.g. 0x50 gives bit 16.
                return 1UL << ((int)tag - 0x40);      // and not exceeds than 31  (0x5f - 0x40)
            }
            // Any value outside both ranges maps to 0, so it adds nothing to the mask.
            return 0;
        }

        [Obsolete("Use HexConvertor.FastAsciiToBytes")]
        public static byte[] AsciToBytes(string ascii)
        {
            // Each byte needs two digits, so an odd-length string is rejected before anything is
            // allocated.
            if (ascii.Length % 2 == 1)
            {
                throw new Exception("ASCII data cannot have an odd number of digits");
            }

            byte[] res = new byte[ascii.Length >> 1];

            for (int i = 0; i < (ascii.Length >> 1); ++i)
            {
                res[i] = (byte)((GetHexVal(ascii[i << 1]) << 4) + (GetHexVal(ascii[(i << 1) + 1])));
            }

            return res;
        }

        private static int GetHexVal(char hex)
        {
            // Digits map through '0'. The letters A-F map through '7', which is character 55, so
            // 'C' (67) gives 12.
            return hex - (hex < ':' ? '0' : '7');
        }

        [Obsolete("Use HexConvertor.BytesToHex")]
        public static string BytesToHex(byte[] bytes, int bitCount = -1)
        {
            var res = BitConverter.ToString(bytes).Replace("-", "");

            if(bitCount == -1)
            {
                return res;
            }

            // With a bit count, leading zeros are trimmed and the result is padded to
            // ceil(bitCount/4) digits. Bytes {0x00,0x1F} with 9 bits give "001F", then "1F", then
            // "01F". PadLeft never shortens, so a longer value stays longer.
            int hexCount = (int)Math.Ceiling(bitCount / 4.0);

            return res.TrimStart('0').PadLeft(hexCount, '0');
        }

    }
}
