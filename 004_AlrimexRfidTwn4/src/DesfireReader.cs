using Alrimex.Rfid.Common;
using Alrimex.Rfid.Common.Desfire;
using Alrimex.Rfid.Twn4.Data;
using Alrimex.Rfid.Twn4.Utils;
using NLog;
using System.Linq;
using System.Threading.Tasks;

namespace Alrimex.Rfid.Twn4
{
    /// <summary>
    /// DESFire operations built on Twn4Reader. Most commands call ThrowIfError first, so
    /// reader-level errors raise and a false or null result means only that the card refused.
    /// </summary>
    public class DesfireReader : IDesfireReader
    {
        internal const string DefaultCryptoEnv = "00"; // 00 = DES

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly Twn4Reader reader;
        private readonly IDryRun dryRun;

        /// <summary>
        /// Internal use
        /// </summary>
        public DesfireReader(Twn4Reader reader, IDryRun dryRun)
        {
            this.reader = reader;
            this.dryRun = dryRun;
        }

        /// <summary>
        /// Check if card is DESfire available and defines type of DESfire using dictionary
        /// DEPRECATED: use DesfireGetVersion() async method call
        /// </summary>
        /// <param name="tag">Current TagInfo object</param>
        /// <returns>TagInfo object or null</returns>
        public async Task CheckDesfire(TagInfo tag)
        {
            logger.Trace("Call CheckDesfire");

            DesfireGetVersionResult result = await DesfireGetVersion();
            if (result == null)
            {
                return;
            }
            logger.Trace($"Desfire card detected ({result.Type})");

            if (result.IsRandom)
            {
                logger.Trace("Card is DESfire with random ID");
                tag.IsRandom = true;
            }

            tag.TagSubType = result.Type;
        }

        /// <summary>
        /// Send "get version" command and result as DesfireGetVersionResult data model object
        /// </summary>
        /// <returns></returns>
        public async Task<DesfireGetVersionResult> DesfireGetVersion()
        {
            logger.Trace("Call DesfireGetVersion");

            const string cmd = "0F1200";
            var result = await reader.Send(cmd, 500);
            // Anything shorter than 34 bytes is treated as no DESFire card and returns null
            // instead of throwing.
            if (!result.StatusOk || result.Buffer.Length < 34)
            {
                return null;
            }

            var version = new DesfireGetVersionResult(result);
            return version;
        }

        /// <summary>
        /// Retrieves the free memory available on the Desfire card
        /// </summary>
        /// <returns>Remaining free memory on the Desfire card</returns>
        public async Task<ushort?> GetFreeMem()
        {
            logger.Trace("Call GetFreeMem");

            const string cmd = "0F0E00";
            var result = await reader.Send(cmd);
            result.ThrowIfError();
            // The free memory is a 16-bit value read from offset 2 of the result, after the status
            // bytes.
            return result.IsSuccess ? result.GetUInt16(2) : (ushort?)null;
        }

        /// <summary>
        /// Send "authenticate" command and return result (true if card is authenticated with this key)
        /// </summary>
        public async Task<bool> Authenticate(DesfireKey key)
        {
            logger.Trace("Call Authenticate");

            var req = new DesfireAuthenticateRequest(key);
            // Authentication gets a 500 ms timeout, longer than the default used by other
            // commands.
            SimpleProtocolResult res = await reader.Send(req, 500);
            res.ThrowIfError();
            return res.IsSuccess;
        }

        /// <summary>
        /// Try to authenticate card with knownKey and DefaultPiccKey
        /// Returns Known if card is authenticate with knownKey
        /// Returns Default if card is authenticate with DefaultPiccKey
        /// Returns Unknown if card is not authenticate neither with knownKey nor DefaultPiccKey
        /// </summary>
        public async Task<PiccMasterKeyResult> TryAuthenticate(DesfireKey key)
        {
            // The caller's key is tried first and the default PICC key only second, so a card that
            // accepts both reports Known.
            if (await Authenticate(key))
            {
                return PiccMasterKeyResult.Known;
            }

            if (await Authenticate(DesfireKey.DefaultPiccKey))
            {
                return PiccMasterKeyResult.Default;
            }

            return PiccMasterKeyResult.Unknown;
        }

        /// <summary>
        /// Change new key to secret one
        /// Create master key settings if no value is specified
        /// </summary>
        /// <param name="masterKeySettings">If set to null the default key settings will be used</param>
        /// <returns>Returns true is operation is successful</returns>
        public async Task<bool> ChangeKey(DesfireKey oldKey, DesfireKey newKey, byte keyVersion = 0, DesfireMasterKeySettings masterKeySettings = null)
        {
            logger.Trace($"Call ChangeKey (key: {newKey.Number})");

            // With no settings passed, a single key of the new key's type and the default key
            // settings are used.
            if (masterKeySettings == null)
            {
                masterKeySettings = new DesfireMasterKeySettings
                {
                    KeySettings = DesfireKeySettings.Default,
                    KeyType = newKey.Type,
                    NumberOfKeys = 1
                };
            }
            var req = new DesfireChangeKeyRequest(oldKey, newKey, keyVersion, masterKeySettings);
            // This goes through SendCommand, not Send, so errors are handled there and not by
            // ThrowIfError here.
            return await reader.SendCommand(req, 500);
        }

        /// <summary>
        /// Retrieves the PICC Master Key settings.
        /// </summary>
        /// <returns>Keys settings of the Master Key on PICC level</returns>
        public async Task<DesfireMasterKeySettings> GetKeySettings()
        {
            logger.Trace("Call GetKeySettings");

            const string cmd = "0F0500";
            var result = await reader.Send(cmd);
            // A failed status returns null instead of throwing, unlike most commands in this
            // class.
            if (!result.StatusOk)
            {
                return null;
            }

            return new DesfireMasterKeySettings(result);
        }

        /// <summary>
        /// Changes the settings of the PICC Master Key
        /// </summary>
        /// <returns>Returns true is operation is successful</returns>
        public async Task<bool> SetKeySettings(DesfireMasterKeySettings settings)
        {
            logger.Trace("Call SetKeySettings");

            var req = new DesfireChangeKeySettingsRequest(settings);
            return await reader.SendCommand(req);
        }

        /// <summary>
        /// Send "get uid" command and return the raw uid of the card
        /// </summary>
        public async Task<byte[]> GetUid()
        {
            logger.Trace("Call GetUid");

            const string cmd = "0F1600FF";
            var result = await reader.Send(cmd);
            result.ThrowIfError();
            return result.IsSuccess ? result.GetBytesArray(2) : null;
        }

        // https://www.nxp.com/docs/en/application-note/AN10833.pdf 3.19.4 Set Configuration Command

        // NOTE: The PICC needs to be authenticated with Key 0x00 in order for the SetConfiguration command to work
        public async Task<bool> EnableRandomId()
        {
            logger.Trace("Call EnableRandomId");

            const string name = "EnableRandomID", cmd = "0F1C00";

            // In a dry run the card is left unchanged and true is returned, so callers cannot tell
            // it from a real success.
            if (dryRun.SkipDangerousOperation(name))
            {
                return true;
            }

            // Once random ID is set the card's UID can no longer be used as a fixed identifier,
            // which is why it passes through the dry-run guard.
            var result = await reader.Send(cmd);
            result.ThrowIfError();
            return result.IsSuccess;
        }

        /// <summary>
        /// Get IDs of applications available
        /// </summary>
        /// <returns>Array of IDs available</returns>
        public async Task<uint[]> GetApplicationIds()
        {
            const string cmd = "0F00001C";
            var result = await reader.Send(cmd);
            result.ThrowIfError();
            return result.IsSuccess ? result.GetUInt32Array(2).ToArray() : null;
        }

        /// <summary>
        /// Create an empty application.
        /// The empty application is only created with the specified master key settings.
        /// The empty application will not include any keys, files and settings.
        /// You may call the SelectApplication method which would automatically add a 
        /// default key to the application.
        /// </summary>
        /// <param name="aid">Application AID</param>
        /// <param name="settings">Master Key settings</param>
        /// <returns>Returns true is operation is successful</returns>
        public async Task<bool> CreateApplication(uint aid, DesfireMasterKeySettings settings)
        {
            logger.Trace($"Call CreateApplication (aid: {aid:X3})");

            var req = new DesfireCreateApplicationRequest(aid, settings);
            return await reader.SendCommand(req);
        }

        /// <summary>
        /// Delete application by ID
        /// </summary>
        /// <returns>Returns true is operation is successful</returns>
        public async Task<bool> DeleteApplication(uint aid)
        {
            logger.Trace($"Call DeleteApplication (aid: {aid})");

            const string cmd = "0F0200";
            // The AID is appended in the reader's UInt32 encoding from Twn4Convertor, not as plain
            // hex.
            var result = await reader.Send(cmd + Twn4Convertor.ToTwn4UInt32(aid));
            result.ThrowIfError();
            return result.IsSuccess;
        }

        /// <summary>
        /// Select application
        /// </summary>
        /// <param name="aid">Application AID</param>
        /// <returns>Returns true if operation is successful</returns>
        public async Task<bool> SelectApplication(uint aid)
        {
            logger.Trace($"Call SelectApplication (aid: {aid})");

            const string cmd = "0F0300";
            // The application chosen here stays selected for the file commands that follow, such
            // as GetFileIds, CreateFile, ReadFile and WriteFile.
            var result = await reader.Send(cmd + Twn4Convertor.ToTwn4UInt32(aid));
            result.ThrowIfError();
            return result.IsSuccess;
        }

        /// <summary>
        /// Get IDs of files available in selected application
        /// </summary>
        /// <returns>Array of IDs available</returns>
        public async Task<byte[]> GetFileIds()
        {
            logger.Trace("Call GetFileIds");

            const string cmd = "0F0600FF";
            var result = await reader.Send(cmd);
            result.ThrowIfError();
            return result.IsSuccess ? result.GetBytesArray(2) : null;
        }

        /// <summary>
        /// Create new data file with specified <paramref name="fileNumber"/>
        /// <para>
        /// File will be created in currently selected application
        /// </para>
        /// </summary>
        /// <param name="fileNumber">File ID (number) between 0x00 and 0x1F</param>
        /// <param name="communicationSettings">File communication settings</param>
        /// <param name="accessRights">File access rights</param>
        /// <param name="size">Maximum file size in bytes</param>
        /// <returns>Returns true if operation is successful</returns>
        public async Task<bool> CreateFile(
            byte fileNumber,
            DesfireCommunicationSettings communicationSettings,
            DesfireFileAccessRights accessRights, uint size)
        {
            logger.Trace($"Call CreateFile (fileNo: {fileNumber})");

            var req = new CreateDataFileRequest(fileNumber, communicationSettings, accessRights, size);
            return await reader.SendCommand(req);
        }

        /// <summary>
        /// Read data file
        /// <para>
        /// File from currently selected application will be used
        /// </para>
        /// </summary>
        /// <param name="fileNumber">File ID</param>
        /// <param name="offset">Reading offset</param>
        /// <param name="length">Length</param>
        /// <param name="communicationSettings">Communication settings</param>
        /// <returns>Returns data that is read from the file</returns>
        public async Task<byte[]> ReadFile(
            byte fileNumber, ushort offset, byte length,
            DesfireCommunicationSettings communicationSettings)
        {
            logger.Trace($"Call ReadFile (fileNo: {fileNumber})");

            var req = new DesfireReadFileRequest(fileNumber, offset, length, communicationSettings);
            var result = await reader.Send(req);
            result.ThrowIfError();
            // The data starts at offset 2, after the status bytes; at most 255 bytes can be asked
            // for in one call because length is a byte.
            return result.IsSuccess ? result.GetBytesArray(2) : null;
        }

        /// <summary>
        /// Write data file
        /// <para>
        /// File from currently selected application will be used
        /// </para>
        /// </summary>
        /// <param name="fileNumber">File ID</param>
        /// <param name="offset">Writing offset</param>
        /// <param name="data">Data to be written</param>
        /// <param name="communicationSettings">Communication settings</param>
        /// <returns>Returns true if operation is successful</returns>
        public async Task<bool> WriteFile(
            byte fileNumber, ushort offset, byte[] data,
            DesfireCommunicationSettings communicationSettings)
        {
            logger.Trace($"Call WriteFile (fileNo: {fileNumber})");

            var req = new DesfireWriteFileRequest(fileNumber, offset, data, communicationSettings);
            return await reader.SendCommand(req);
        }

        /// <summary>
        /// Send "format" command and return the raw result of the card
        /// </summary>
        public async Task<bool> Format()
        {
            logger.Trace("Call Format");

            const string name = "Format", cmd = "0F0F00";

            // In a dry run the card is left unchanged, as EnableRandomId does.
            if (dryRun.SkipDangerousOperation(name))
            {
                return true;
            }

            var result = await reader.Send(cmd);
            result.ThrowIfError();
            return result.IsSuccess;
        }
    }
}
