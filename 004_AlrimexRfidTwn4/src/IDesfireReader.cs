/*
 * Asynchronous DESFire operations on a reader: card check, version, free memory, authentication,
 * key changes and key settings, UID and random ID. It also covers listing, creating, deleting and
 * selecting applications; listing, creating, reading and writing files; and formatting. Most
 * return a bool or the decoded value through a Task.
 */
using Alrimex.Rfid.Common.Desfire;
using Alrimex.Rfid.Twn4.Data;
using System.Threading.Tasks;

namespace Alrimex.Rfid.Twn4;

public interface IDesfireReader
{
    Task CheckDesfire(TagInfo tag);
    Task<DesfireGetVersionResult> DesfireGetVersion();
    Task<ushort?> GetFreeMem();
    Task<bool> Authenticate(DesfireKey key);
    Task<PiccMasterKeyResult> TryAuthenticate(DesfireKey key);
    /// <summary>
    /// keyVersion defaults to 0x00 and masterKeySettings to null for callers that omit them.
    /// </summary>
    Task<bool> ChangeKey(DesfireKey oldKey, DesfireKey newKey, byte keyVersion = 0x00, DesfireMasterKeySettings masterKeySettings = null);
    Task<DesfireMasterKeySettings> GetKeySettings();
    Task<bool> SetKeySettings(DesfireMasterKeySettings settings);
    Task<byte[]> GetUid();

    Task<bool> EnableRandomId();
    Task<uint[]> GetApplicationIds();
    Task<bool> CreateApplication(uint aid, DesfireMasterKeySettings settings);
    Task<bool> DeleteApplication(uint aid);
    Task<bool> SelectApplication(uint aid);
    Task<byte[]> GetFileIds();
    Task<bool> CreateFile(byte fileNumber, DesfireCommunicationSettings communicationSettings, DesfireFileAccessRights accessRights, uint size);
    Task<byte[]> ReadFile(byte fileNumber, ushort offset, byte length, DesfireCommunicationSettings communicationSettings);
    Task<bool> WriteFile(byte fileNumber, ushort offset, byte[] data, DesfireCommunicationSettings communicationSettings);
    Task<bool> Format();
}
