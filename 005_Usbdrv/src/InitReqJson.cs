using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Usbdrv
{
    public class InitReqJson
    {
        /// <summary>
        /// Params stays null when the incoming message omits it.
        /// </summary>
        public InitReqJson()
        {
        }

        /// <summary>
        /// Always InitReq.
        /// </summary>
        public Json.MessageType MsgType { get; set; }

        /// <summary>
        /// Parameters.
        /// </summary>
        public NInitReqJson.Params Params {  get; set; }
    }
}

namespace Usbdrv.NInitReqJson
{
    public class Params
    {
        /// <summary>
        /// Newtonsoft reads enums from either the name or the number without a converter.
        /// </summary>
        public Json.ReaderType ReaderType { get; set; }
        public int Version { get; set; }
        public int Timeout { get; set; }
    }
}
