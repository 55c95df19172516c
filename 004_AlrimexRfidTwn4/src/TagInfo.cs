using Alrimex.Rfid.Common.Helpers;
using Alrimex.Rfid.Twn4.Data;
using Alrimex.Rfid.Twn4.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Alrimex.Rfid.Twn4
{
    /// <summary>
    /// Card identity from a reader search: raw reader type, mapped type, bit length and ID bytes.
    /// </summary>
    [DebuggerDisplay("{AuthId} [{TagType}, {BitLength}]")]
    public class TagInfo
    {
        public const int TAGID_MIN_SIZE = 3;
        public const int TAGID_MAX_SIZE = 16;

        public TagFrequency TagFrequency;
        public TagType TagType;
        public TagSubType TagSubType;
        public readonly Twn4TagType RawTagType;

        public int BitLength;
        public bool IsRandom; // use isRansomFlag from TWN4
        public byte[] Bytes;
        public byte[] RawBytes;

        // HACK This property is only for logging mifare cards 
        // Use of <TagInfo> is required when we reading mifare
        // And can use TagInfo when subsystem container still using SCard..
        public string AuthId => GetAuthIdCode();

        public bool IsDesfire =>
            TagSubType is
            TagSubType.DesfireEV1 or
            TagSubType.DesfireEV2 or
            TagSubType.DesfireEV3;

        public bool CanBePicard =>
            TagSubType is
            TagSubType.DesfireEV2 or
            TagSubType.DesfireEV3;

        public TagInfo()
        {
            // Nothing
        }

        /// <summary>
        /// Expected layout: byte 1 is frequency, 2 the reader tag type, 3 the bit length, 4 the
        /// data length, and 5 onward the ID. Anything with a bad status, a frequency other than
        /// 0x01 or a data length outside 3 to 16 throws.
        /// </summary>
        public TagInfo(SimpleProtocolResult result)
        {
            byte freq = result.GetByte(1);
            byte type = result.GetByte(2);
            byte len = result.GetByte(3);
            byte dataLen = result.GetByte(4);
            byte[] idArr = result.GetBytes(5, -1);

            if (result.StatusOk && freq == 0x01 && dataLen >= TAGID_MIN_SIZE && dataLen <= TAGID_MAX_SIZE)
            {
                RawTagType = (Twn4TagType)type;
                this.TagFrequency = ConvertTagFreq(RawTagType);

                this.TagType = ConvertTagType(RawTagType, len);
                BitLength = len;
                IsRandom = DetectRandomId(RawTagType, len, idArr);
                Bytes = idArr;
                RawBytes = idArr; // for Mifare and NFC cards
            }
            else
            {
                throw new InvalidOperationException("Invalid result");
            }
        }

        public void UpdateByPac(PacBitsResult pac)
        {
            BitLength = pac.BitLength;
            Bytes = pac.Bytes;
            // PAC bits come from a full read and not a UID, so they are never counted as random.
            IsRandom = false; // because it's FullReader
            this.TagType = TagType.TAGID_TYPE_HID_PAC;
        }

        public string GetAuthIdCode()
        {
            if (TagType == TagType.TAGID_TYPE_UNKNOWN)
            {
                return null;
            }

            if (TagType == TagType.TAGID_TYPE_ISO14443A && Bytes.SequenceEqual(new byte[] { 1, 2, 3, 4 }))
            {
                return null; // card with UID 01020304h is artificially generated (in the reader), for the purpose of estimation of the reading frequency of the cards with the UID field of the length of not more than 4 byte
            }

            if (TagType == TagType.TAGID_TYPE_HID_PAC)
            {
                switch (BitLength)
                {
                    case 26:
                        // From here on, the second argument is how many bits to keep and the third
                        // how many leading bits to skip. For example, 26 bits keeps 24 after
                        // skipping 1, which drops the two parity bits.
                        return BytesToAuthId(Bytes, 26 - 2, 1); // No check, Fac 117, ID 50627

                    case 34:
                        return BytesToAuthId(Bytes, 34 - 2, 1); // No check, Fac 81, ID 41550

                    case 35: // Fac 1364 No check - uses bit 33, Checksum with XOR of nibbles.
                        return BytesToAuthId(Bytes, 35 - 3, 2); // XOR, Fac 43, ID 01845552

                    case 37:
                        return BytesToAuthId(Bytes, 35, 1); // No check, Fac 61308, ID 0195247

                    case 48:
                        return BytesToAuthId(Bytes, 45, 2); // Start 1

                    default:
                        return BytesToAuthId(Bytes, BitLength, 0);
                }
            }

            if (TagType == TagType.TAGID_TYPE_HIDPROX)
            {
                switch (BitLength)
                {
                    case 26: 
                        return BytesToAuthId(Bytes, 24, 1); // Fac 117, ID 38214

                    case 33:
                        return BytesToAuthId(Bytes, 31, 1); // No check, Fac 181, ID 41550
                    
                    // A 34-bit tag is read this way only if its parity check passes; otherwise the
                    // default case returns all 34 bits.
                    case var _ when BitLength == 34 && ParityChecker.CheckH10306(Bytes, 0):
                        return BytesToAuthId(Bytes, 32, 1); // Even Parity, Fac 255, ID  41550
                    
                    case 35: // Fac 1364 No check - uses bit 33, Checksum with XOR of nibbles.
                        return BytesToAuthId(Bytes, 35 - 3, 2); // XOR, Fac 43, ID 01845552

                    // Either 37-bit parity format is accepted; if neither passes, the default case
                    // keeps all bits.
                    case var _ when BitLength == 37 && 
                        (ParityChecker.CheckH10304(Bytes, 0, ParityChecker.Formats.H10304) ||
                        ParityChecker.CheckH10304(Bytes, 0, ParityChecker.Formats.H10304_REDERIA)):
                        return BytesToAuthId(Bytes, 35, 1); // XOR, Fac 65, ID 01107124
                    
                    case 40:
                        return BytesToAuthId(Bytes, 40, 0); // Start at bit #2, just after start and parity check bits. An odd number of 0s are in the sequence (alarms are generated if there are more than 9 sequential 0s). // Tattoo-1, Fac 71, ID 10453024
                    
                    case 48:
                        return BytesToAuthId(Bytes, 45, 2); // XOR, Start 1, Fac 13183, ID 10453024
                    
                    default:
                        return BytesToAuthId(Bytes, BitLength, 0);
                }
            }

            // Reader types of 0x80 and above are HF, and their UID bytes are shown in reverse
            // order.
            var hfRawTagType = (int)RawTagType >= 0x80;
            if (hfRawTagType)
            {
                var list = new List<byte>(Bytes);
                list.Reverse(); // Reversed ID
                return SimpleProtocolHelper.BytesToHex(list.ToArray());
            }

            return BytesToHex(Bytes);
        }

        public string GetTagTypeName() => this.TagType.GetDescription();

        private static string BytesToAuthId(byte[] bytes, int bitsCount, int skipBitsCount)
        {
            return BytesToHex(BitManipulation.BitsCopyMsbLsb(bytes, bitsCount, skipBitsCount), bitsCount);
        }

        public static string BytesToHex(byte[] bytes, int bitCount = -1)
        {
            var hex = BitConverter.ToString(bytes).Replace("-", "");
            if (bitCount == -1)
            {
                return hex;
            }

            // Leading zeros are trimmed and the result is padded to the width the bits need. For
            // example, 24 bits gives 6 hex characters, so "0012AB" stays "0012AB".
            var hexCharCount = (int)Math.Ceiling(bitCount / 4.0);
            return hex.TrimStart('0').PadLeft(hexCharCount, '0');
        }

        /// <summary>
        /// Note that the default case appears before the last two cases. In a C# switch the order
        /// does not matter, so unlisted types count as random.
        /// </summary>
        private static bool DetectRandomId(Twn4TagType twn4Type, byte bitLength, byte[] bytes)
        {
            bool isRandomId;

            switch (twn4Type)
            {
                case Twn4TagType.LFTAG_EM4102:
                case Twn4TagType.LFTAG_HITAG2:
                case Twn4TagType.LFTAG_HIDPROX:
                case Twn4TagType.HFTAG_ISO14443B:
                case Twn4TagType.HFTAG_ISO15693:
                case Twn4TagType.HFTAG_LEGIC:
                case Twn4TagType.HFTAG_SRX:
                    isRandomId = false;
                    break;

                default:
                    isRandomId = true;
                    break;

                case Twn4TagType.HFTAG_ISO14443A: // It's mifare
                case Twn4TagType.HFTAG_HIDICLASS:
                    // Only a 4-byte UID starting with 0x08 counts as random.
                    isRandomId = bitLength == 32 && bytes[0] == 0x08; // due to the specific purpose of the second byte (ID #5) of the UID field of the MIFARE cards, if ID #4 = 08
                    break;

                case Twn4TagType.HFTAG_FELICA:
                    // The first two ID bytes form a big-endian code. For example, bytes 01 FE give
                    // 0x01FE, which counts as random.
                    var code = (bytes[0] << 8) | bytes[1];
                    isRandomId = code switch
                    {
                        0x01FE => true,
                        0x02FE => true,
                        0x03FE => true,
                        _ => false,
                    };
                    break;
            }

            return isRandomId;
        }

        private static TagType ConvertTagType(Twn4TagType twn4Type, byte bitLength)
        {
            TagType result = TagType.TAGID_TYPE_UNKNOWN;

            switch (twn4Type)
            {
                case Twn4TagType.HFTAG_ISO14443A:
                    result = TagType.TAGID_TYPE_ISO14443A;
                    break;

                case Twn4TagType.HFTAG_ISO14443B:
                    result = TagType.TAGID_TYPE_ISO14443B;
                    break;

                case Twn4TagType.HFTAG_ISO15693:
                    result = TagType.TAGID_TYPE_ISO15693;
                    break;

                case Twn4TagType.HFTAG_LEGIC:
                    result = TagType.TAGID_TYPE_LEGIC;
                    break;

                case Twn4TagType.HFTAG_HIDICLASS:
                    result = TagType.TAGID_TYPE_HID_CSN;
                    break;

                case Twn4TagType.HFTAG_FELICA:
                    result = TagType.TAGID_TYPE_FELICA;
                    break;

                case Twn4TagType.HFTAG_SRX:
                    result = TagType.TAGID_TYPE_SR;
                    break;

                case Twn4TagType.LFTAG_EM4102:
                    result = TagType.TAGID_TYPE_EM41XX;
                    break;

                case Twn4TagType.LFTAG_HIDPROX:
                    result = TagType.TAGID_TYPE_HIDPROX;
                    break;

                case Twn4TagType.LFTAG_HITAG2:
                    result = TagType.TAGID_TYPE_HITAG2;
                    break;
            }
            // An HID CSN that is not 64 bits long is reported as ISO14443A.
            if (result == TagType.TAGID_TYPE_HID_CSN && bitLength != 64)
            {
                result = TagType.TAGID_TYPE_ISO14443A; // the MIFARE, Plus and other 13.56 MHz cards with ID (UID) length other than 4 or 7 bytes are reported by TWN4 device as HID. For simplicity of verification and logging by unified REST services, all these devices are detected by the application as TAGID_TYPE_ISO14443А
            }

            return result;
        }

        private static TagFrequency ConvertTagFreq(Twn4TagType twn4Type)
        {
            if ((int)twn4Type >= 0x80)
            {
                return TagFrequency.HF;
            }

            return TagFrequency.LF;
        }
    }
}
