/*
 * Reads a phone-emulated key. It sends a SELECT APDU through TDX and expects an ASCII reply that
 * contains "hip.2n". The rest of that reply is turned into the ID bytes of a TagInfo of type
 * TAGID_TYPE_MOBILEKEY.
 */
using Alrimex.Rfid.Twn4.Utils;
using NLog;
using System;
using System.Threading.Tasks;

namespace Alrimex.Rfid.Twn4
{
    public class MobileKeyReader
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly Twn4Reader reader;

        // it's not from official documentation
        // but required value
        private const int NFCHCE_APDU_TIMEOUT = 2000;

        /// <summary>
        /// Internal use
        /// </summary>
        public MobileKeyReader(Twn4Reader reader)
        {
            this.reader = reader;
        }

        public async Task<TagInfo> ReadMobileKey()
        {
            logger.Trace("Call ReadMobileKey");

            // cl-aid 00a4040007f0686970 2e326e 00 = SELECT hip.2n
            byte[] ansResult = await reader.TDX(new byte[] { 0x00, 0xa4, 0x04, 0x00, 0x07, 0xf0, 0x68, 0x69, 0x70, 0x2e, 0x32, 0x6e, 0x00 }, NFCHCE_APDU_TIMEOUT);
            // No reply, or a reply without the marker, means no mobile key, so null is returned
            // rather than an exception.
            if (ansResult == null)
            {
                return null;
            }

            string resultStr = System.Text.Encoding.ASCII.GetString(ansResult);
            if (!resultStr.Contains("hip.2n")) // hip.2n?cid=00112233ddccbbaa
            {
                return null;
            }
            // Strips the marker and colons and upper-cases the rest before AsciToBytes converts
            // it; for example "hip.2n:0a:1b" becomes "0A1B".
            resultStr = resultStr.Replace("hip.2n", "").Replace(":", "").ToUpper();
            byte[] array = SimpleProtocolHelper.AsciToBytes(resultStr);
            // An ID longer than TAGID_MAX_SIZE (16 bytes) throws instead of returning null.
            // BitLength is set from the byte count, so 8 bytes give 64.
            if (array.Length > TagInfo.TAGID_MAX_SIZE)
            {
                throw new CardReaderException(CardReaderException.ErrorCode.TooManyBytes16Error);
            }
            var res = new TagInfo
            {
                TagType = TagType.TAGID_TYPE_MOBILEKEY,
                Bytes = array,
                BitLength = array.Length * 8
            };
            return res;
        }
    }
}
