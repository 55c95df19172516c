/*
 * Response to a card key request: the constructor presets MsgType, and the key sits under
 * Params.AppReadKey, written in JSON as a hex string.
 */
using Newtonsoft.Json;
using Usbdrv.Utils;

namespace Usbdrv.Jsons;

public class GetCardKeyResJson : Message
{
    public GetCardKeyResJsonParams Params { get; set; }

    public class GetCardKeyResJsonParams
    {
        [JsonConverter(typeof(NewtonsoftHexBytesConverter))]
        public byte[] AppReadKey { get; set; }
    }

    public GetCardKeyResJson()
    {
        MsgType = Json.MessageType.GetCardKeyRes;
    }

}
