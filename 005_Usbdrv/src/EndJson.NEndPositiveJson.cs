using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Usbdrv
{
    /// <summary>
    ///  Positive response for biometric reading.
    /// </summary>
    public class EndPositiveJson
    {
        /// <summary>
        /// Fixes MsgType and Success and creates Params, so callers only set HashData.
        /// </summary>
        public EndPositiveJson()
        {
            MsgType = Json.MessageType.End;
            Success = true;
            Params = new NEndPositiveJson.Params();
        }

        /// <summary>
        /// Always End.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public Json.MessageType MsgType { get; set; }

        /// <summary>
        /// Always True
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Result
        /// </summary>
        public NEndPositiveJson.Params Params { get; set; }
    }
}

namespace Usbdrv.NEndPositiveJson
{
    public class Params
    {
        /// <summary>
        /// Left null unless the caller sets it; Newtonsoft writes null by default.
        /// </summary>
        public string HashData { get; set; }
    }
}
