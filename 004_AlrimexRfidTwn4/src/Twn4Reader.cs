/*
 * Drives a TWN4 reader over an ITwn4Device by sending commands as hex strings and parsing the hex
 * replies. SetupReader runs first: it stores the configuration, sends the tag-type mask and sets
 * up the LEDs. ReadTag then reads that stored configuration to decide which follow-up reads to
 * run. Cepas, MobileKey and Desfire are helper readers that call back into this class's internal
 * Send and SendCommand methods. Beeps and LEDs are single fire-and-check commands, and
 * VersionString parses the firmware reply used by the firmware update check.
 */
using System.IO.Ports;
using NLog;
using Alrimex.Rfid.Twn4.Data;
using Alrimex.Rfid.Twn4.Utils;
using Alrimex.Rfid.Common;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alrimex.Rfid.Common.Helpers;
using System;

#nullable enable
namespace Alrimex.Rfid.Twn4
{
    public class Twn4Reader
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Timeout in milliseconds for the tag search, which waits much longer than the 500 ms
        /// default of Send.
        /// </summary>
        private const int ID_READ_TIMEOUT = 2000;

        private const byte RedLedGpioPin = 1;
        private const byte GreenLedGpioPin = 2;

        /// <summary>
        /// Note names used as tokens in BeepPattern; each value becomes the frequency argument of
        /// Beep.
        /// </summary>
        private static readonly Dictionary<string, int> tones = new()
        {
            {"A5", 880 },
            {"E6", 1319 },
            {"C6", 1047 },
            { "A6", 1760},
        };

        public CepasReader Cepas { get; }
        public MobileKeyReader MobileKey { get; }
        public DesfireReader Desfire { get; }

        /// <summary>
        /// Starts with every flag false until SetupReader replaces it, and it is internal so the
        /// helper readers can read the same flags.
        /// </summary>
        internal ReaderConfiguration configuration = new ReaderConfiguration();
        private readonly ITwn4Device device;
        /// <summary>
        /// Set only by the second constructor; Close disposes it after closing the device.
        /// </summary>
        private readonly IDisposable? deviceContext;

        public string DeviceName => device.Name;

        public Twn4Reader(ITwn4Device device, IDryRun dryRun)
        {
            this.device = device;
            this.Cepas = new CepasReader(this);
            this.MobileKey = new MobileKeyReader(this);
            Desfire = new DesfireReader(this, dryRun);
        }

        public Twn4Reader(ITwn4Device device, IDisposable deviceContext, IDryRun dryRun) : this(device, dryRun)
        {
            this.deviceContext = deviceContext;
        }

        /// <summary>
        /// The order matters: the GPIO pins are set up as outputs before the green LED is turned
        /// on. Any step whose reply is not "00" throws, and the steps after it do not run.
        /// </summary>
        public async Task SetupReader(ReaderConfiguration configuration)
        {
            this.configuration = configuration;

            await SetTagTypes(configuration.ReadTags125kHz, configuration.ReadTags13MHz, configuration.ReadPac, configuration.ReadPicard);
            await ConfigureLedOutput();
            await SetLedOn(GreenLedGpioPin);
        }

        /// <summary>
        /// Reads tag
        /// </summary>
        /// <returns>Succeed tag</returns>
        /// <exception cref="TimeoutException"></exception>
        public async Task<TagInfo?> ReadTag()
        {
            // A search that gets an empty reply returns null, so "no tag present" comes back as
            // null and not as an exception.
            var tag = await SearchTags();

            if (tag == null)
            {
                return null;
            }

            logger.Trace(() => $"SearchTags result: {TagInfo.BytesToHex(tag.Bytes).Anonymize()} (Raw type: {tag.RawTagType}, Type: {tag.TagType}, Is Random: {(tag.IsRandom?"Yes":"No")})");

            // For ISO14443A and HID CSN tags the steps run in this order: PAC, then mobile key
            // (ISO14443A only), then DESFire. When a step finds nothing, the tag is selected again
            // by its UID before the next step starts.
            if (tag.TagType == TagType.TAGID_TYPE_ISO14443A || tag.TagType == TagType.TAGID_TYPE_HID_CSN)
            {
                if(configuration.ReadPac)
                {
                    // When a PAC is found, it overwrites the tag's data and is returned at once,
                    // and the mobile key and DESFire steps are skipped.
                    var pac = await GetPacBits();
                    if (pac != null)
                    {
                        tag.UpdateByPac(pac);
                        return tag;    
                    }
                    else if (!configuration.ReadTags13MHz && !configuration.ReadPicard)
                    {
                        return null;
                    }
                    else
                    {
                        await SelectTag(tag);
                    }
                }
                
                if (tag.TagType == TagType.TAGID_TYPE_ISO14443A)
                {
                    if(configuration.ReadMobileKey)
                    {
                        var mk = await this.MobileKey.ReadMobileKey();
                        if (mk != null)
                        {
                            return mk;
                        }
                        else
                        {
                            await SelectTag(tag);
                        }
                    }
                    
                    // For ISO14443A tags this step runs whenever no PAC or mobile key result was
                    // returned earlier, and the same tag object is returned afterwards.
                    await this.Desfire.CheckDesfire(tag);
                }
            
                return tag;
            }
            else if (tag.TagType == TagType.TAGID_TYPE_ISO14443B)
            {
                // For ISO14443B the CEPAS result replaces the searched tag completely, so this
                // branch can return null even though a tag was found.
                return await this.Cepas.ReadCepas();
            }
            else
            {
                return tag;
            }
        }

        private async Task SetTagTypes(bool readTags125kHz, bool readTags13MHz, bool readPac, bool readPicard)
        {
            // The flag combination becomes a TagType list, and that list becomes a 64-bit mask.
            // For example, PAC alone gives ISO14443A_SEC, HID_PAC and HID_PAC_RAW, which sets the
            // ISO14443A and HID iClass bits.
            var mask = SimpleProtocolHelper.GetTagMask(GetSupportedTags(readTags125kHz, readTags13MHz, readPac, readPicard).ToArray());
            await SetTagTypes(mask);
        }

        private static IEnumerable<TagType> GetSupportedTags(bool readTags125kHz, bool readTags13MHz, bool readPac, bool readPicard)
        {
            if (readTags125kHz)
            {
                // 125kHz tags
                yield return TagType.TAGID_TYPE_EM41XX;
                yield return TagType.TAGID_TYPE_HIDPROX;
                yield return TagType.TAGID_TYPE_HITAG2;
            }
            // ISO14443A is added for Picard as well as for 13.56 MHz, so Picard reading alone
            // still enables the ISO14443A search.
            if (readTags13MHz || readPicard)
            {
                // 13.56MHz tags
                yield return TagType.TAGID_TYPE_ISO14443A;
            }

            if (readTags13MHz)
            {
                yield return TagType.TAGID_TYPE_MOBILEKEY;
                yield return TagType.TAGID_TYPE_HID_CSN;
                yield return TagType.TAGID_TYPE_CEPAS;
                yield return TagType.TAGID_TYPE_FELICA;
                yield return TagType.TAGID_TYPE_SR;
            }

            // These extended types only affect the mask through the bits that SimpleProtocolHelper
            // maps them to; they add no type of their own.
            if (readPac)
            {
                // 13.56MHz - Extended Tag ID data types
                yield return TagType.TAGID_TYPE_ISO14443A_SEC;
                yield return TagType.TAGID_TYPE_HID_PAC;
                yield return TagType.TAGID_TYPE_HID_PAC_RAW;
            }
        }

        /// <summary>
        /// Read single tag uid from all supported types
        /// </summary>
        /// <returns></returns>
        /// <exception cref="TimeoutException"></exception>
        private async Task<TagInfo?> SearchTags()
        {
            logger.Trace("Call SearchTags");
            var res = await Send("050080", ID_READ_TIMEOUT);
            // An empty reply means no tag was in the field.
            return (res.IsEmpty) ? null : new TagInfo(res);
        }

        private async Task SelectTag(TagInfo tag)
        {
            logger.Trace("Call SelectTag");
            var bytesInHex = Twn4Convertor.ToTwn4Hex(tag.Bytes);
            // The command is "1209", then the UID length as two hex digits, then the UID bytes. A
            // 4-byte UID gives "120904" followed by 8 hex digits. The timeout is a short 50 ms.
            await Send($"1209{tag.Bytes.Length:X2}{bytesInHex}", 50);
        }

        /// <exception cref="TimeoutException"></exception>
        internal async Task<SimpleProtocolResult> Send(string data, int timeout = 500)
        {
            var resultHexStr = await device.Send(data, timeout);
            // A null reply from the device is passed on as a null result and not wrapped.
            return (resultHexStr == null) ? null : new SimpleProtocolResult(resultHexStr);
        }

        internal async Task<SimpleProtocolResult> Send(SimpleProtocolRequest request, int timeout = 500)
        {
            return await Send(request.ToTwn4Hex(), timeout);
        }

        /// <summary>
        /// Sends command and checks result code
        /// </summary>
        /// <param name="data">Command data</param>
        /// <param name="timeout">Timeout</param>
        /// <param name="expectedResult">Expect result, others treats as error</param>
        /// <returns></returns>
        /// <exception cref="TimeoutException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        private async Task SendCommand(string data, int timeout = 500, string expectedResult = "00")
        {
            // Unlike the other overload, this compares the raw reply string directly. Any reply
            // other than expectedResult throws InvalidOperationException, and that includes a null
            // reply.
            string returnCode = await this.device.Send(data, timeout);

            if (returnCode != expectedResult)
            {
                throw new InvalidOperationException($"Command return unexpected result (code: {returnCode})");   
            }
        }

        /// <summary>
        /// Sends command and checks result code
        /// </summary>
        /// <param name="request">Command request</param>
        /// <param name="timeout">Timeout</param>
        /// <returns></returns>
        /// <exception cref="TimeoutException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        internal async Task<bool> SendCommand(SimpleProtocolRequest request, int timeout = 500)
        {
            var result = await Send(request, timeout);
            // ThrowIfError runs first, so this method returns IsSuccess only when no error was
            // raised.
            result.ThrowIfError();
            return result.IsSuccess;
        }

        public async Task RedLedOn()
        {
            await SetLedOn(RedLedGpioPin);
        }

        public async Task RedLedOff()
        {
            await SetLedOff(RedLedGpioPin);
        }

        /// <summary>
        /// Any exception from either LED command is logged at trace level and swallowed. If the
        /// green LED fails, the red LED command is not sent.
        /// </summary>
        public async Task TryAllLedOff()
        {
            try
            {
                await AllLedOff();
            }
            catch (Exception ex)
            {
                logger.Trace(ex, "Fail of try led off (this is not crytical error)");
            }
        }

        public async Task AllLedOff()
        {
            logger.Trace("LedOff");
            await SetLedOff(GreenLedGpioPin);
            await SetLedOff(RedLedGpioPin);
        }

        public async Task Beep()
        {
            logger.Trace("Beep");
            // This encodes as "040740" + "0908" + "C800" + "0000", because ushort values are
            // written low byte first. The wait is 200 + 0 + 500 = 700 ms.
            await Beep(0x40, 0x0809, 200);
        }

        public async Task BeepFail()
        {
            logger.Trace("Beep Error");
            // Four short beeps of 80 ms on and 80 ms off are sent one after another. Each one
            // waits for its own reply, with a 660 ms timeout.
            for (int i = 0; i < 4; i++)
            {
                await Beep(0x40, 0x0809, 80, 80);
            }
        }

        public async Task BeepPattern(string pattern)
        {
            // pattern:
            // P - pause
            // A5, E6, C6, ...
            // P-100 A5-100 P-60 A6-140 P-1000 (...)

            string[] patternTokens = pattern.Split(' ');
            // Each space-separated token must have the form name-duration. A token without '-',
            // such as an empty token from a double space, throws IndexOutOfRangeException. A
            // duration that is not an integer throws FormatException.
            foreach (string patternToken in patternTokens)
            {
                string[] patternCommand = patternToken.Split('-');
                string tone = patternCommand[0];
                int duration = int.Parse(patternCommand[1]);

                if (tone == "P")
                {
                    await Task.Delay(duration);
                }
                else
                {
                    // A tone name that is not in the tones table throws KeyNotFoundException, and
                    // the pattern stops at that token.
                    var freq = (ushort)tones[tone];

                    await Beep(0x40, freq, (ushort)duration);
                }
            }
        }

        /// <summary>
        /// Sends Beep command
        /// </summary>
        /// <param name="volume">Volume</param>
        /// <param name="frequency">Frequency</param>
        /// <param name="onTime">On time</param>
        /// <param name="offTime">Off time</param>
        /// <exception cref="TimeoutException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        private async Task Beep(byte volume, ushort frequency, ushort onTime, ushort offTime = 0)
        {
            // The beep command waits for the device's reply, so the timeout adds the full on and
            // off time to a 500 ms margin.
            await SendCommand($"0407{volume:X2}{frequency.ToTwn4Hex()}{onTime.ToTwn4Hex()}{offTime.ToTwn4Hex()}", 
                              timeout: onTime + offTime + 500, expectedResult: "00");
        }

        /// <exception cref="TimeoutException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        private async Task ConfigureLedOutput()
        {
            // config LEDs as outputs
            await GpioConfigureOutputs(bits: GreenLedGpioPin, pullUpDown: 0x0, outputType: 0x0);
            await GpioConfigureOutputs(bits: RedLedGpioPin, pullUpDown: 0x0, outputType: 0x0);
        }

        /// <exception cref="TimeoutException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        private async Task SetLedOn(byte pin)
        {
            await SendCommand($"0402{pin:X2}", timeout: 50, expectedResult: "00");
        }

        /// <exception cref="TimeoutException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        private async Task SetLedOff(byte pin)
        {
            await SendCommand($"0403{pin:X2}", timeout: 50, expectedResult: "00");
        }

        /// <summary>
        /// Sets LEDs as outputs
        /// </summary>
        /// <exception cref="TimeoutException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        private async Task GpioConfigureOutputs(byte bits, byte pullUpDown, byte outputType)
        {
            await SendCommand($"0400{bits:X2}{pullUpDown:X2}{outputType:X2}", timeout: 50, expectedResult: "00");
        }

        /// <summary>
        /// Set tag types to pre-filter types before taken into account when searching for tags
        /// </summary>
        /// <param name="mask">Mask used to pre-filter tags</param>
        /// <exception cref="TimeoutException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        private async Task SetTagTypes(ulong mask)
        {
            var tagTypes = BitConverter.GetBytes(mask);

            // BitConverter writes the 8 bytes in the platform's byte order, which puts the low
            // byte first on little-endian machines. The result is 16 hex digits after "0502".
            await SendCommand($"0502" + tagTypes.ToTwn4Hex(), timeout: 500, expectedResult: "00");
        }

        /// <summary>
        /// GetPacBits
        /// </summary>
        /// <returns></returns>
        /// <exception cref="TimeoutException"></exception>
        public async Task<PacBitsResult?> GetPacBits()
        {
            logger.Trace("Call GetPacBits");
            var res = await Send("110020");

            // A reply whose ASCII payload is "0000" counts the same as a failed status, so "no
            // PAC" is returned as null.
            if (!res.StatusOk || res.Ascii == "0000")
            {
                return null;
            }
            
            return new PacBitsResult(res);
        }

        /// <summary>
        ///  Communicate over ISO14443A using TDX
        /// </summary>
        /// <param name="data">tx data in ASCII-hex</param>
        /// <returns>rx data in ASCII-hex</returns>
        /// <exception cref="TimeoutException"></exception>
        public async Task<byte[]?> TDX(string data, byte length = 0xFF, int timeout = 500)
        {
            logger.Trace("Call ISO14443A_TDX");
            // The length field is the byte count of the hex string, which is half its character
            // count. For example, "6000" gives "120302600" followed by the response length byte,
            // "FF" by default.
            var res = await Send($"1203{data.Length / 2:X2}{data}{length:X2}", timeout);

            // The byte after the status must be 1; response data starts at index 2.
            if (!res.StatusOk || res.GetByte(1) != 1)
            {
                return null;
            }

            return res.GetBytesArray(2);
        }

        public Task<byte[]?> TDX(byte[] data, int timeout = 500)
        {
            return TDX(data.ToTwn4Hex(), 0xFF, timeout);
        }

        /// <summary>
        ///  Get Firmware Version String
        /// </summary>
        /// <returns>FirmwareVersionString or null when failed</returns>
        /// <exception cref="TimeoutException"></exception>
        public async Task<VersionString?> GetVersion()
        {
            logger.Trace("Call SYS_GetVersionString");
            var res = await Send("0004FF", 1000);

            if (!res.StatusOk)
            {
                return null;
            }

            // The version text starts after the status byte and is parsed by VersionString, which
            // may still mark it as invalid.
            return new VersionString(res.GetText(1));
        }

        /// <summary>
        ///  Get Uid
        /// </summary>
        /// <returns>uid ASCII-hex or null when failed</returns>
        /// <exception cref="TimeoutException"></exception>
        public async Task<string?> GetUid()
        {
            logger.Trace("Call SYS_GetUid");
            var res = await Send("0008", 1000);

            if (!res.StatusOk)
            {
                return null;
            }

            // The UID is the 12 bytes after the status byte.
            return HexConvertor.BytesToHex(res.GetBytes(1, 12));
        }

        public async Task SetRfOff(int delay = 0)
        {
            logger.Trace("Call SetRfOff");
            // The "00" reply is checked first, and only then does the optional delay run, so a
            // failed command skips the delay.
            await SendCommand("0501"); //offLevel
            await Task.Delay(delay);
        }

        public void CancelOperation()
        {
            this.device.Cancel();
        }

        public void Close()
        {
            device.Close();
            // The device is closed before its context is disposed; a reader built without a
            // context only closes the device.
            deviceContext?.Dispose();
        }
    }

    /// <summary>
    /// If the input is blank or has the wrong number of '/' parts, the constructor returns early.
    /// Every property then keeps its default, so IsValid is false and Raw and Options are null.
    /// </summary>
    public class VersionString
    {
        public bool IsValid { get; }

        public string Raw { get; }
        public Version FirmwareVersion { get; }
        public Version BootloaderVersion { get; }
        public string Options { get; }

        /// <summary>
        /// These flags check for single letters anywhere in the options part, for example "PI" sets
        /// both.
        /// </summary>
        public bool ExtendedTranspondersSet => Options?.Contains("P") ?? false;
        public bool SupportIClass => Options?.Contains("I") ?? false;

        public VersionString(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return;

            // Only 4 or 5 parts are accepted. Parts 0 and 3 are ignored, and the options are read
            // only when there is a fifth part.
            var parts = version.Split('/');
            if (parts.Length < 4 || parts.Length > 5)
                return;

            // The text "a/1.2/3.4/b/PI" gives bootloader 1.2, firmware 3.4 and options "PI".
            BootloaderVersion = ParseFirmwareVersion(parts[1]);
            FirmwareVersion = ParseFirmwareVersion(parts[2]);
            Options = parts.Length == 5 ? parts[4] : "";

            // Validity depends only on the firmware part, so an unparsable bootloader part still
            // gives a valid object whose BootloaderVersion is null.
            IsValid = FirmwareVersion != null;
            Raw = version;
        }

        private Version ParseFirmwareVersion(string v)
        {
            // Only the first "digits.digits" match is used, so "v1.23.4" yields 1.23 and drops the
            // rest.
            var match = fwVersionRegex.Match(v);
            if (match.Success)
            {
                return new Version(match.Value);
            }

            return null;
        }

        public override string ToString()
        {
            return $"{FirmwareVersion}/{Options} (bootloader: {BootloaderVersion})";
        }

        private static readonly System.Text.RegularExpressions.Regex fwVersionRegex = new System.Text.RegularExpressions.Regex(@"\d+\.\d+", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }
}
