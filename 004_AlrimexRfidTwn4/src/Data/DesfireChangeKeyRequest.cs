/*
 * Builds the change-key request string: the command prefix passed to the base class, then both key
 * values, the new key's number, a version byte and the application key settings.
 */
using Alrimex.Rfid.Common.Desfire;
using Alrimex.Rfid.Twn4.Utils;
using System.Collections.Generic;

namespace Alrimex.Rfid.Twn4.Data;

internal class DesfireChangeKeyRequest : SimpleProtocolRequest
{
    private readonly DesfireKey oldKey;
    private readonly DesfireKey newKey;
    private readonly byte keyVersion;
    private readonly DesfireMasterKeySettings masterKeySettings;

    public DesfireChangeKeyRequest(DesfireKey oldKey, DesfireKey newKey, byte keyVersion, DesfireMasterKeySettings masterKeySettings) : base("0F19")
    {
        this.oldKey = oldKey;
        this.newKey = newKey;
        this.keyVersion = keyVersion;
        this.masterKeySettings = masterKeySettings;
    }

    /// <summary>
    /// Runs lazily on each ToTwn4Hex call, so edits made to the masterKeySettings object after
    /// construction appear in the output. masterKeySettings must not be null by then.
    /// </summary>
    protected override IEnumerable<string> GetParameters()
    {
        yield return DesfireReader.DefaultCryptoEnv;
        // Only the new key's Number is sent; oldKey supplies just its Value.
        yield return Twn4Convertor.ToTwn4Byte(newKey.Number);
        yield return Twn4Convertor.ToTwn4HexVariableArray(oldKey.Value);
        yield return Twn4Convertor.ToTwn4HexVariableArray(newKey.Value);
        yield return keyVersion.ToString("X2");
        yield return masterKeySettings.KeySettings.ToTwn4Hex();
        yield return Twn4Convertor.ToTwn4UInt32(masterKeySettings.NumberOfKeys);
        yield return Twn4Convertor.ToTwn4UInt32((int)masterKeySettings.KeyType);
    }
}
