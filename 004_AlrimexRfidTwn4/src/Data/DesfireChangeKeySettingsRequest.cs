using System.Collections.Generic;

namespace Alrimex.Rfid.Twn4.Data;

internal class DesfireChangeKeySettingsRequest : SimpleProtocolRequest
{
    private readonly DesfireMasterKeySettings settings;

    /// <summary>
    /// Builds command "0F18" with the settings in the layout GetKeySettings reads back.
    /// </summary>
    public DesfireChangeKeySettingsRequest(DesfireMasterKeySettings settings) : base("0F18")
    {
        this.settings = settings;
    }

    protected override IEnumerable<string> GetParameters()
    {
        yield return DesfireReader.DefaultCryptoEnv;
        yield return settings.ToTwn4Hex();
    }
}
