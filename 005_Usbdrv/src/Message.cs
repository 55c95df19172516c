/*
 * Base message carrying a type that Json.NET writes as the enum member's name; responses add a
 * success flag.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Usbdrv
{
    public class Message
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public Json.MessageType MsgType { get; set; }
    }

    public class ResponseMessage : Message
    {
        public bool Success { get; set; }
    }
}
