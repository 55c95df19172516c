/*
 * Builds the failed InitRes reply: MsgType InitRes, Success false and an empty error object whose
 * Code and Description the caller sets; Code reads NoError until then.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Usbdrv
{
    /// <summary>
    /// Negative response for initialization request.
    /// </summary>
    public class InitRespNegativeJson : Message
    {
        public InitRespNegativeJson()
        {
            MsgType = Json.MessageType.InitRes;
            Success = false;

            Error = new NInitRespNegativeJson.Error();
        }

        /// <summary>
        /// Always false
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Error.
        /// </summary>
        public NInitRespNegativeJson.Error Error {  get; set; }
    }
}

namespace Usbdrv.NInitRespNegativeJson
{
    public class Error
    {
        public Json.Error Code { get; set; }
        public string Description { get; set; }
    }
}
