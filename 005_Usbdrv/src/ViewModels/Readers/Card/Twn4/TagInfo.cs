/*
 * Builds a tag description from a reader search reply. The reader's raw type is mapped to an
 * application TagType, randomized IDs are flagged, and an AuthId string is derived on each read.
 * UpdateByPac can replace the ID afterwards with PAC bits, which switches GetAuthIdCode to its HID
 * PAC branch. For HID PAC and HID Prox tags, selected bit ranges are cut out through
 * BitManipulation. For raw types of 128 or more the bytes are reversed, and all other types are
 * plain hex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Usbdrv.ViewModels.Readers.Card.Utils;

namespace Usbdrv.ViewModels.Readers.Card.Twn4
{
    [DebuggerDisplay("{AuthId} [{TagType}, {BitLength}]")]
    public class TagInfo
    {
        public const int TAGID_MIN_SIZE = 3;
        public const int TAGID_MAX_SIZE = 16;

        public string AuthId => GetAuthIdCode();

        public TagType TagType;
        public readonly Twn4TagType RawTagType;

        /// <summary>
        /// Bit length of tag
        /// </summary>
        public int BitLength;

        /// <summary>
        /// Gets whether given card id is randomized and unable to open doors
        /// </summary>
        public bool IsRandom;

        public byte[] Bytes;

        public TagInfo() { }

        public TagInfo(SimpleProtocolResult result)
        {
            // The reply layout is status, response code, raw type, bit length and ID byte count,
            // then the ID. A reply shorter than five bytes throws from GetByte before the
            // validation below runs.
            byte responseCode = result.GetByte(1);
            byte rawType = result.GetByte(2);
            byte bitLength = result.GetByte(3);
            byte tagLength = result.GetByte(4);
            // All bytes after index 4 are kept; tagLength is checked against the 3..16 range but
            // is not used to cut the array.
            byte[] bytes = result.GetBytes(5);

            if (result.StatusOk == false || responseCode != 1 || tagLength < TAGID_MIN_SIZE || tagLength > TAGID_MAX_SIZE)
            {
                throw new InvalidOperationException("Invalid result");
            }

            RawTagType = (Twn4TagType)rawType;
            // The bit length is passed along because an iCLASS reply that is not 64 bits long is
            // reclassified as ISO14443A.
            TagType = ConvertTagType(RawTagType, bitLength);
            BitLength = bitLength;
            IsRandom = DetectRandomId(RawTagType, bitLength, bytes);
            Bytes = bytes;
        }

        /// <summary>
        /// Replaces the ID with PAC bits and forces the HID_PAC type, so AuthId then uses the PAC
        /// bit-length table; RawTagType keeps its original value.
        /// </summary>
        public void UpdateByPac(PacBitsResult pac)
        {
            BitLength = pac.BitLength;
            Bytes = pac.Bytes;
            IsRandom = false;
            TagType = TagType.TAGID_TYPE_HID_PAC;
        }

        /// <summary>
        /// Returns null for unknown types and for one specific ISO14443A ID, so callers must handle
        /// a null AuthId.
        /// </summary>
        public string GetAuthIdCode()
        {
            if (TagType == TagType.TAGID_TYPE_UNKNOWN)
            {
                return null;
            }

            if (TagType == TagType.TAGID_TYPE_ISO14443A && Bytes.SequenceEqual(new byte[] { 0x01, 0x02, 0x03, 0x04 }))
            {
                return null;
            }

            if (TagType == TagType.TAGID_TYPE_HID_PAC)
            {
                // Each arm gives the bits to keep, then the leading bits to skip. For 26 bits, one
                // bit is skipped and 24 are kept, giving 3 bytes and 6 hex digits. Any length not
                // listed keeps all bits.
                return BitLength switch
                {
                    26 => BytesToAuthId(Bytes, 24, 1),
                    34 => BytesToAuthId(Bytes, 32, 1),
                    35 => BytesToAuthId(Bytes, 32, 2),
                    37 => BytesToAuthId(Bytes, 35, 1),
                    48 => BytesToAuthId(Bytes, 45, 2),
                    _ => BytesToAuthId(Bytes, BitLength, 0),
                };
            }

            if (TagType == TagType.TAGID_TYPE_HIDPROX)
            {
                // For 34 and 37 bits, the parity guard must pass; otherwise the default arm keeps
                // all bits unstripped. A 37-bit ID is accepted under either parity variant.
                return BitLength switch
                {
                    26 => BytesToAuthId(Bytes, 24, 1),
                    33 => BytesToAuthId(Bytes, 31, 1),
                    34 when ParityChecker.CheckH10306(Bytes, 0) => BytesToAuthId(Bytes, 32, 1),
                    35 => BytesToAuthId(Bytes, 32, 2),
                    37 when (ParityChecker.CheckH10304(Bytes, 0, ParityChecker.Formats.H10304)
                        || ParityChecker.CheckH10304(Bytes, 0, ParityChecker.Formats.H10304_REDERIA)) => BytesToAuthId(Bytes, 35, 1),
                    40 => BytesToAuthId(Bytes, 40, 0),
                    48 => BytesToAuthId(Bytes, 45, 2),
                    _ => BytesToAuthId(Bytes, BitLength, 0),
                };
            }

            // Raw types of 128 and above have their byte order reversed before hex, so { 0x01,
            // 0x02, 0x03 } gives "030201".
            if ((int)RawTagType >= 128)
            {
                List<byte> list = new List<byte>(Bytes);
                list.Reverse();
                return SimpleProtocol.BytesToHex(list.ToArray());
            }

            return BytesToHex(Bytes);
        }

        /// <summary>
        /// For example, a 35-bit PAC skips 2 leading bits and keeps 32, giving 4 bytes and at least
        /// 8 hex digits.
        /// </summary>
        private static string BytesToAuthId(byte[] bytes, int bitsCount, int skipBitsCount)
        {
            var res = BitManipulation.BitsCopyMsbLsb(bytes, bitsCount, skipBitsCount);
            return BytesToHex(res, bitsCount);
        }

        /// <summary>
        /// Behaves like SimpleProtocol.BytesToHex: an all-zero input with a bit count becomes a
        /// string of ceil(bitCount / 4) zeros.
        /// </summary>
        public static string BytesToHex(byte[] bytes, int bitCount = -1)
        {
            string v = BitConverter.ToString(bytes).Replace("-", "");

            if (bitCount == -1)
            {
                return v;
            }

            int hexCount = (int)Math.Ceiling(bitCount / 4.0);
            return v.TrimStart('0').PadLeft(hexCount, '0');
        }

        /// <summary>
        /// ISO14443A and iCLASS IDs count as random only at 32 bits with first byte 8, and FeliCa
        /// only when its first two bytes form one of the three listed values. The listed fixed
        /// types are never random, while NFC P2P and any unlisted type always are.
        /// </summary>
        private static bool DetectRandomId(Twn4TagType twn4Type, byte bitLength, byte[] bytes)
        {
            return twn4Type switch
            {
                Twn4TagType.HFTAG_ISO14443A => bitLength == 32 && bytes[0] == 8,
                Twn4TagType.HFTAG_HIDICLASS => bitLength == 32 && bytes[0] == 8,
                Twn4TagType.HFTAG_FELICA => ((bytes[0] << 8) | bytes[1]) switch
                {
                    0x1FE or 0x2FE or 0x3FE => true,
                    _ => false,
                },
                Twn4TagType.LFTAG_EM4102 => false,
                Twn4TagType.LFTAG_HITAG2 => false,
                Twn4TagType.LFTAG_HIDPROX => false,
                Twn4TagType.HFTAG_ISO14443B => false,
                Twn4TagType.HFTAG_ISO15693 => false,
                Twn4TagType.HFTAG_LEGIC => false,
                Twn4TagType.HFTAG_SRX => false,
                Twn4TagType.HFTAG_NFCP2P => true,
                _ => true,
            };
        }

        /// <summary>
        /// Raw types without a case stay UNKNOWN, which later makes AuthId null.
        /// </summary>
        private static TagType ConvertTagType(Twn4TagType twn4Type, byte bitLength)
        {
            TagType ret = TagType.TAGID_TYPE_UNKNOWN;

            switch (twn4Type)
            {
                case Twn4TagType.HFTAG_ISO14443A:
                    ret = TagType.TAGID_TYPE_ISO14443A;
                    break;
                case Twn4TagType.HFTAG_ISO14443B:
                    ret = TagType.TAGID_TYPE_ISO14443B;
                    break;
                case Twn4TagType.HFTAG_ISO15693:
                    ret = TagType.TAGID_TYPE_ISO15693;
                    break;
                case Twn4TagType.HFTAG_LEGIC:
                    ret = TagType.TAGID_TYPE_LEGIC;
                    break;
                case Twn4TagType.HFTAG_HIDICLASS:
                    ret = TagType.TAGID_TYPE_HID_CSN;
                    break;
                case Twn4TagType.HFTAG_FELICA:
                    ret = TagType.TAGID_TYPE_FELICA;
                    break;
                case Twn4TagType.HFTAG_SRX:
                    ret = TagType.TAGID_TYPE_SR;
                    break;
                case Twn4TagType.LFTAG_EM4102:
                    ret = TagType.TAGID_TYPE_EM41XX;
                    break;
                case Twn4TagType.LFTAG_HIDPROX:
                    ret = TagType.TAGID_TYPE_HIDPROX;
                    break;
                case Twn4TagType.LFTAG_HITAG2:
                    ret = TagType.TAGID_TYPE_HITAG2;
                    break;
            }

            if (ret == TagType.TAGID_TYPE_HID_CSN && bitLength != 64)
            {
                ret = TagType.TAGID_TYPE_ISO14443A;
            }

            return ret;
        }
    }
}
