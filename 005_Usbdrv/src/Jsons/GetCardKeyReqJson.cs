/*
 * Request message asking for a card key by UID; the constructor presets MsgType, and Uid travels
 * in JSON as a hex string.
 */
using Newtonsoft.Json;
using Usbdrv.Utils;

namespace Usbdrv.Jsons;

public class GetCardKeyReqJson : Message
{
    [JsonConverter(typeof(NewtonsoftHexBytesConverter))]
    public byte[] Uid { get; set; }

    public GetCardKeyReqJson()
    {
        MsgType = Json.MessageType.GetCardKeyReq;
    }
}
