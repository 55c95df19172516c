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

namespace Usbdrv.NLiveImgJson
{
    public class Params
    {
        public bool Success { get; set; }
        public int Quality { get; set; }

        /// <summary>
        /// The JPEG image as Base64.
        /// </summary>
        public string ImgData { get; set; }
        public int CaptureId { get; set; }

        /// <summary>
        /// Clears the last capture and starts the capture count again.
        /// </summary>
        public void Reset()
        {
            Success = false;
            Quality = 0;
            ImgData = null;
            CaptureId = 0;
        }
    }
}
