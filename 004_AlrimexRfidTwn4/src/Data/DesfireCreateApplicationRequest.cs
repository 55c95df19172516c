/*
 * Checks an application ID, then builds the create-application request from it and the
 * application's key settings.
 */
using Alrimex.Rfid.Twn4.Utils;
using System;
using System.Collections.Generic;

namespace Alrimex.Rfid.Twn4.Data;

internal class DesfireCreateApplicationRequest : SimpleProtocolRequest
{
    private readonly uint aid;
    private readonly DesfireMasterKeySettings settings;

    public DesfireCreateApplicationRequest(uint aid, DesfireMasterKeySettings settings) : base("0F01")
    {
        // Accepts 1 to 0xFFFFFF. 0 throws, and 0x1000000 also throws because it needs four bytes.
        if (aid == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(aid), "AID 0 is reserved");
        }
        if (aid > 0xFFFFFF)
        {
            // max 3 byte number
            throw new ArgumentOutOfRangeException(nameof(aid));
        }

        this.aid = aid;
        this.settings = settings;
    }

    protected override IEnumerable<string> GetParameters()
    {
        yield return DesfireReader.DefaultCryptoEnv;
        yield return Twn4Convertor.ToTwn4UInt32(aid);
        // Appends key settings, key count and key type as one string.
        yield return settings.ToTwn4Hex();
    }
}
