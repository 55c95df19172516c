/*
 * Drives a card reader through an ITwn4Device by sending hex-encoded command strings and wrapping
 * each reply in a SimpleProtocolResult. SetupReader must run before ReadTag. It stores the PAC and
 * 13.56 MHz flags that ReadTag checks, sends the tag-type mask, configures the LED GPIO pin and
 * switches the LED on. ReadTag searches for one tag and then branches on its type. It may try PAC
 * bits, a mobile-key APDU and a DESFire random-ID check, or a CEPAS purse read. Any of these can
 * replace the tag found by the search or turn the result into null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using Usbdrv.ViewModels.Readers.Card.Utils;
namespace Usbdrv.ViewModels.Readers.Card.Twn4
{
    public class Twn4Reader
    {
        /// <summary>
        /// Timeout for read mobile key timeout.
        /// </summary>
        const int ID_READ_TIMEOUT = 2000;

        /// <summary>
        /// Timeout for reading purse of cepas card
        /// </summary>
        const int CEPAS_READ_PURSE_TIMEOUT = 800;

        /// <summary>
        /// NFCHCE APDU for Mobile Key reading timeout.
        /// </summary>
        private const int NFCHCE_APDU_TIMEOUT = 2000;

        /// <summary>
        /// All reader traffic, including cancellation, goes through this device; the constructor
        /// stores it as given.
        /// </summary>
        readonly ITwn4Device device;
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Pin name of led output
        /// </summary>
        const byte LedGpioPin = 2;

        /// <summary>
        /// Set by SetupReader; when true, ReadTag tries GetPacBits first for ISO14443A and HID CSN
        /// tags.
        /// </summary>
        internal bool readPac;

        /// <summary>
        /// Only consulted after a failed PAC read: when false, ReadTag gives up with null instead
        /// of falling back to the tag's UID.
        /// </summary>
        private bool readTags13MHz;

        public Twn4Reader(ITwn4Device device)
        {
            this.device = device;
        }

        /// <summary>
        /// The flags are stored before any command is sent. Each following step goes through
        /// SendCommand, so a reply other than "00" throws and skips the remaining steps.
        /// </summary>
        public async Task SetupReader(bool readTags125kHz, bool readTags13MHz, bool readPac)
        {
            this.readPac = readPac;
            this.readTags13MHz = readTags13MHz;

            await SetTagTypes(readTags125kHz, readTags13MHz, readPac);
            await ConfigureLedOutput();
            await SetLedOn();
        }

        /// <summary>
        /// Reads a tag
        /// </summary>
        /// <returns></returns>
        public async Task<TagInfo> ReadTag()
        {
            var tag = await SearchTags();
            if (tag == null)
                return null;

            
            // The message is built only if trace logging is enabled, because the lambda defers the
            // formatting.
            logger.Trace(() => $"SearchTags result: {TagInfo.BytesToHex(tag.Bytes)} (Raw type: {tag.RawTagType}, Type: {tag.TagType}, Is Random: {(tag.IsRandom ? "Yes" : "No")})");

            // Secure identification reading after select
            if (tag.TagType == TagType.TAGID_TYPE_ISO14443A || tag.TagType == TagType.TAGID_TYPE_HID_CSN)
            {
                if (readPac)
                {
                    // Try read pac
                    var pac = await GetPacBits();

                    // IF there is pac data -> return it.
                    if (pac != null)
                    {
                        // PAC data takes precedence: the tag is updated from it and returned
                        // without any mobile-key or DESFire checks.
                        tag.UpdateByPac(pac);
                        return tag;
                    }
                    
                    // if could not read due to error, but there are no 13MHz tags types

                    if (!readTags13MHz)
                        return null;

                    // After the PAC attempt, the same tag is reselected by its UID before further
                    // 13.56 MHz commands.
                    await SelectTag(tag);
                }

                // Only ISO14443A tags go on to the mobile-key and DESFire checks; HID CSN tags
                // fall straight through to the return below.
                if (tag.TagType == TagType.TAGID_TYPE_ISO14443A)
                {
                    // try read mobile key
                    var mobilekey = await ReadMobileKey();
                    if (mobilekey != null)
                        return mobilekey;

                    // The APDU exchange in ReadMobileKey came first, so the tag is selected again
                    // before the DESFire ID read.
                    await SelectTag(tag);
                    await CheckDesfireRandomId(tag);
                }

                // A tag flagged as random is reported as no tag at all.
                return tag.IsRandom ? null : tag;
            }
            // read cepas
            else if (tag.TagType == TagType.TAGID_TYPE_ISO14443B)
                return await ReadCepas();

            else return tag;
        }

        private async Task SetTagTypes(bool readTags125kHz, bool readTags13MHz, bool readPac)
        {
            // GetSupportedTags yields the tag types for each enabled group, and
            // SimpleProtocol.GetTagMask folds them into one 64-bit mask. With all three flags
            // false, an empty array is passed.
            ulong mask = SimpleProtocol.GetTagMask(GetSupportedTags(readTags125kHz, readTags13MHz, readPac).ToArray());
            await SetTagTypes(mask);
        }

        /// <summary>
        /// Example: readTags125kHz = true with the other two flags false yields only EM41XX,
        /// HIDPROX and HITAG2. The flags are independent, so groups combine.
        /// </summary>
        private static IEnumerable<TagType> GetSupportedTags(bool readTags125kHz, bool readTags13MHz, bool readPac)
        {
            if (readTags125kHz)
            {
                yield return TagType.TAGID_TYPE_EM41XX;
                yield return TagType.TAGID_TYPE_HIDPROX;
                yield return TagType.TAGID_TYPE_HITAG2;
            }

            if (readTags13MHz)
            {
                yield return TagType.TAGID_TYPE_ISO14443A;
                yield return TagType.TAGID_TYPE_MOBILEKEY;
                yield return TagType.TAGID_TYPE_HID_CSN;
                yield return TagType.TAGID_TYPE_CEPAS;
                yield return TagType.TAGID_TYPE_FELICA;
                yield return TagType.TAGID_TYPE_SR;
            }

            if (readPac)
            {
                yield return TagType.TAGID_TYPE_ISO14443A_SEC;
                yield return TagType.TAGID_TYPE_HID_PAC;
                yield return TagType.TAGID_TYPE_HID_PAC_RAW;
            }
        }

        /// <summary>
        /// Searchs tags\checks other txp
        /// </summary>
        /// <returns>null if no txp found, else the found tag</returns>
        async Task<TagInfo> SearchTags()
        {
            logger.Trace("Call SearchTags");
            // An empty reply means no transponder was found, and the method returns null.
            var result = await Send("050080", ID_READ_TIMEOUT);
            return result.IsEmpty ? null : new TagInfo(result);
        }

        /// <summary>
        /// Select a specific tag
        /// </summary>
        /// <param name="tag"></param>
        async Task SelectTag(TagInfo tag)
        {
            logger.Trace("Call SelectTag");
            var data = Twn4Convertor.ToTwn4Hex(tag.Bytes);
            // The payload is the UID byte count as two hex digits, followed by the UID hex; a
            // 4-byte UID gives "120904" plus the converted bytes. The reply is ignored.
            await Send($"1209{tag.Bytes.Length:X2}{data}", 50);
        }

        /// <summary>
        /// Check are the card has desfire random id.
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        async Task CheckDesfireRandomId(TagInfo tag)
        {
            // Only UIDs whose first byte is 0x80 are checked. IsRandom is set only when the read
            // returns exactly seven zero bytes; a null read leaves it unchanged.
            logger.Trace("Call CheckDesfireRandomId");
            
            // if tag is not desfire
            if (tag.Bytes[0] != 0x80)
                return;

            // read desfire id
            var desfireId = await ReadDesfireId();

            // if the received id is all zeros
            if (desfireId?.SequenceEqual(new byte[7]) == true)
            {
                logger.Trace("Card is DESfire with random ID");
                tag.IsRandom = true;
            }
        }

        async Task<byte[]> ReadDesfireId()
        {
            logger.Trace("Call ReadDesfireId");

            var response = await Send("0F1200", 100);
            // The reply must report OK status and have a buffer length of exactly 35; otherwise
            // null is returned.
            if (!response.StatusOk || response.Buffer.Length != 35)
                return null;

            // The ID is the 7 bytes that start at position 22 of the reply.
            return response.GetBytes(22, 7);
        }

        async Task<TagInfo> ReadMobileKey()
        {
            logger.Trace("Call ReadMobileKey");

            // A fixed APDU is sent through TDX; null means the exchange failed or the reply did
            // not pass TDX's status checks.
            var result = await TDX(new byte[] { 0x00, 0xA4, 0x04, 0x00, 0x07, 0xF0, 0x68, 0x69, 0x70, 0x2E, 0x32, 0x6E, 0x00 }, ID_READ_TIMEOUT);

            if (result == null)
                return null;

            // The reply is read as ASCII and must contain "hip.2n". That marker and all colons are
            // removed, the rest is uppercased and handed to AsciToBytes.
            string text = Encoding.ASCII.GetString(result);
            if (!text.Contains("hip.2n"))
                return null;

            text = text.Replace("hip.2n", "").Replace(":", "").ToUpper();
            var bytes = SimpleProtocol.AsciToBytes(text);

            // An oversized ID throws CardReaderException instead of returning null, so the error
            // reaches ReadTag's caller.
            if (bytes.Length > TagInfo.TAGID_MAX_SIZE)
                throw new CardReaderException(Json.Error.TooManyBytes16Error);

            // BitLength is always eight per byte; for example, 6 bytes give 48.
            return new TagInfo {TagType = TagType.TAGID_TYPE_MOBILEKEY, Bytes = bytes, BitLength = bytes.Length * 8};
        }
        
        async Task<TagInfo> ReadCepas()
        {
            logger.Trace("Call ReadCepas");
            // The purse command asks for 0xC0 bytes back and uses a shorter timeout than the ID
            // reads.
            var result = await TDX("90320300000000", 0xC0, CEPAS_READ_PURSE_TIMEOUT);
            // A null result also fails this test. On success, bytes 16 to 23 are taken and their
            // order is reversed, so byte 23 becomes the first tag byte.
            if (result?.Length > 30)
            {
                var bytes = result.Skip(0x10).Take(8).Reverse();
                return new TagInfo { Bytes = bytes.ToArray(), TagType = TagType.TAGID_TYPE_CEPAS };
            }

            return null;
        }

        #region device select

        async Task<SimpleProtocolResult> Send(string data, int timeout = 500)
        {
            var result = await device.Send(data, timeout);
            // A null device reply is passed on as a null result rather than wrapped.
            return result == null ? null : new SimpleProtocolResult(result);
        }

        /// <summary>
        /// The whole reply string must equal expectedResult, which defaults to "00". Any other
        /// reply, including null, throws InvalidOperationException with the reply text in the
        /// message.
        /// </summary>
        async Task SendCommand(string data, int timeout = 500, string expectedResult = "00")
        {
            var result = await device.Send(data, timeout);
            if (result != expectedResult)
                throw new InvalidOperationException($"Command return unexpected result (code: {result})");
        }

        #endregion

        #region simple interface
        
        /// <summary>
        /// Any exception from LedOff is caught and logged at Trace level, so this call never fails
        /// its caller.
        /// </summary>
        public async Task TryLedOff()
        {
            try
            {
                await LedOff();

            }
            catch (Exception ex)
            {
                logger.Trace(ex, "Fail of try led off (this is not crytical error)");
            }
        }

        public async Task LedOff()
        {
            logger.Trace("LedOff");
            await SetLedOff();
        }

        public async Task Beep()
        {
            logger.Trace("Beep");
            // The beep uses volume 0x40, frequency 2057 and an on time of 200.
            await Beep(0x40, 2057, 200);
        }

        /// <summary>
        /// The timeout is the on time plus 500 ms because the device answers only after the beep
        /// ends; for 200 that gives 700 ms. The command ends with a fixed "0000".
        /// </summary>
        async Task Beep(byte volume, ushort frequency, ushort onTime)
        {
            /* See GPIO_BEEP */
            await SendCommand($"0407{volume:X2}{Twn4Convertor.ToTwn4Hex(frequency)}{Twn4Convertor.ToTwn4Hex(onTime)}0000", onTime + 500 /* BeepCall is synchronous */);
        }

        #endregion

        #region Common messages

        async Task ConfigureLedOutput()
        {
            // LedGpioPin is passed as the bits argument, with the pull and output-type values both
            // zero.
            await GpioConfigureOutputs(LedGpioPin, 0, 0);
        }

        async Task SetLedOn()
        {
            // With LedGpioPin = 2, the command sent is "040202".
            await SendCommand($"0402{LedGpioPin:X2}", 50);
        }
        
        async Task SetLedOff()
        {
            // With LedGpioPin = 2, the command sent is "040302".
            await SendCommand($"0403{LedGpioPin:X2}", 50);
        }

        async Task GpioConfigureOutputs(byte bits, byte pullUpDown, byte outputType)
        {
            // From ConfigureLedOutput, the command sent is "0400020000".
            await SendCommand($"0400{bits:X2}{pullUpDown:X2}{outputType:X2}", 50);
        }
        
        async Task SetTagTypes(ulong mask)
        {
            // BitConverter.GetBytes returns all 8 bytes in the platform's byte order, which is
            // little-endian on x86 and x64.
            byte[] tagMask = BitConverter.GetBytes(mask);
            await SendCommand($"0502{Twn4Convertor.ToTwn4Hex(tagMask)}");
        }

        /// <summary>
        /// Читает PAC данные
        /// </summary>
        /// <returns></returns>
        public async Task<PacBitsResult> GetPacBits()
        {
            logger.Trace("Call GetPacBits");
            var result = await Send($"110020");
            // Null is returned when the status is not OK or when the ASCII reply is exactly
            // "0000".
            if (!result.StatusOk || result.Ascii == "0000")
                return null;

            return new PacBitsResult(result);
        }

        /// <summary>
        /// APDU exchange
        /// Transmits a message and then waits for a response, used for HF tag level communication
        /// </summary>
        public async Task<byte[]> TDX(string data, byte length = 0xFF, int timeout = 500)
        {
            logger.Trace("Call ISO14443A_TDX");
            // The byte count is the hex string length halved; for example, the 14-character CEPAS
            // command gives "07", so the command becomes "120307" + data + "C0".
            var result = await Send($"1203{data.Length / 2:X2}{data}{length:X2}", timeout);
            // The byte at index 1 must equal 1, and the payload then runs from index 2 to the end.
            if (!result.StatusOk || result.GetByte(1) != 1)
                return null;

            return result.GetBytesArray(2);
        }

        public Task<byte[]> TDX(byte[] data, int timeout = 500)
        {
            // This overload converts the bytes to hex and always asks for 0xFF response bytes.
            return TDX(Twn4Convertor.ToTwn4Hex(data), 0xFF, timeout);
        }

        public async Task<string> GetVersion()
        {
            logger.Trace("Call SYS_GetVersionString");
            // The version text starts at index 1 of the reply; null is returned when the status is
            // not OK.
            var result = await Send("0004FF", 1000);
            if (!result.StatusOk)
                return null;

            return result.GetText(1);
        }

        public void CancelOperation()
        {
            // This only forwards to the device; its effect on a pending Send depends on the device
            // implementation.
            device.Cancel();
        }

        #endregion
    }

    public class TagInfoError
    {
        public Json.Error Error;
    }
}
