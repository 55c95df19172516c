using Alrimex.Rfid.Common.Desfire;
using Alrimex.Rfid.Twn4.Utils;
using System.Collections.Generic;

namespace Alrimex.Rfid.Twn4.Data;

internal class DesfireAuthenticateRequest : SimpleProtocolRequest
{
    private readonly DesfireKey key;

    /// <summary>
    /// Builds command "0F04": key number, key value with its length, key type as one byte, mode.
    /// </summary>
    public DesfireAuthenticateRequest(DesfireKey key) : base("0F04")
    {
        this.key = key;
    }

    protected override IEnumerable<string> GetParameters()
    {
        yield return DesfireReader.DefaultCryptoEnv;
        yield return Twn4Convertor.ToTwn4Byte(key.Number);
        yield return Twn4Convertor.ToTwn4HexVariableArray(key.Value);
        yield return Twn4Convertor.ToTwn4Byte((int)key.Type);
        yield return "00";
    }
}
