using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Usbdrv
{
    /// <summary>
    /// Informs that client is reading fingerprint which has been found.
    /// </summary>
    public class LiveImgJson
    {
        /// <summary>
        /// Fixes MsgType and creates Params, so callers only fill in the parameters.
        /// </summary>
        public LiveImgJson()
        {
            MsgType = Json.MessageType.LiveImg;
            Params = new NLiveImgJson.Params();
        }

        /// <summary>
        /// Always LiveImg.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public Json.MessageType MsgType { get; set; }

        /// <summary>
        /// Parameters.
        /// </summary>
        public NLiveImgJson.Params Params { get; set; }
    }
}
