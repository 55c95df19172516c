/*
 * Describes the initialization request: a message type plus parameters. The parameters hold the
 * reader type, version and timeout from the base Params class, and optional secure card settings
 * made of Aid and AppAuthKey byte arrays.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Usbdrv.Utils;

namespace Usbdrv
{
    public class InitReqJson
    {
        /// <summary>
        /// The constructor sets nothing, so MsgType keeps its default, InitReq (value 0), and
        /// Params stays null until deserialization fills it.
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
        public ParamsDetail Params {  get; set; }

        public class ParamsDetail : NInitReqJson.Params
        {
            /// <summary>
            /// Secure card application; null when the page reads no secure cards.
            /// </summary>
            public PicardSettings Picard { get; set; }

            public class PicardSettings
            {
                /// <summary>
                /// As with the other byte fields, Aid and AppAuthKey are read and written through
                /// NewtonsoftHexBytesConverter.
                /// </summary>
                [JsonConverter(typeof(NewtonsoftHexBytesConverter))]
                public byte[] Aid { get; set; }

                [JsonConverter(typeof(NewtonsoftHexBytesConverter))]
                public byte[] AppAuthKey { get; set; }
            }
        }
    }
}

namespace Usbdrv.NInitReqJson
{
    public class Params
    {
        public Json.ReaderType ReaderType { get; set; }
        public int Version { get; set; }
        public int Timeout { get; set; }
    }
}
