using Alrimex.Rfid.Common.Desfire;
using Alrimex.Rfid.Twn4.Data;
using System;
using System.Threading.Tasks;
using Credential = Alrimex.Rfid.Common.Picard.Credential;

namespace Alrimex.Rfid.Twn4.Picard;

/// <summary>
/// Reads a secure card through the DESFire commands of the reader.
/// </summary>
public class ReaderManager
{
    private readonly IDesfireReader desfire;

    public ReaderManager(IDesfireReader desfire)
    {
        this.desfire = desfire;
    }

    /// <summary>
    /// Authenticates with the application authentication key and asks the card for its real UID;
    /// null when the card refuses a step.
    /// </summary>
    public async Task<byte[]?> ReadUid(TagInfo tag, AppKeys keys)
    {
        if (!await desfire.SelectApplication(keys.ApplicationId) ||
            !await desfire.Authenticate(new DesfireKey(KeyNumbers.AppAuthKey, DesfireKey.KeyTypes.Aes, keys.AppAuthKey)))
        {
            return null;
        }

        return await desfire.GetUid();
    }

    /// <summary>
    /// Authenticates with the card's read key and reads the whole credential file.
    /// </summary>
    /// <exception cref="InvalidOperationException">The card refused a step.</exception>
    public async Task<byte[]> ReadCredentialData(uint aid, byte[] key)
    {
        if (!await desfire.SelectApplication(aid))
        {
            throw new InvalidOperationException("Unable to select the application");
        }

        if (!await desfire.Authenticate(new DesfireKey(KeyNumbers.AppReadKey, DesfireKey.KeyTypes.Aes, key)))
        {
            throw new InvalidOperationException("Unable to authenticate with the read key");
        }

        return await desfire.ReadFile(FileNumbers.CredentialFile, 0, Credential.EncryptedSize, DesfireCommunicationSettings.Enc)
            ?? throw new InvalidOperationException("Unable to read the credential file");
    }
}
