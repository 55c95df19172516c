/*
 * Builds the failed End message: MsgType End, Success false and an error object holding a
 * Json.Error code and a description, which the second constructor fills in.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Usbdrv
{
    /// <summary>
    /// Negative response for tag or biometric reading.
    /// </summary>
    public class EndNegativeJson : Message
    {
        public EndNegativeJson()
        {
            MsgType = Json.MessageType.End;
            Success = false;
            Error = new NEndNegativeJson.Error();
        }

        /// <summary>
        /// Chains to the parameterless constructor first so Error already exists when its Code and
        /// Description are set.
        /// </summary>
        public EndNegativeJson(Json.Error error, string message) : this()
        {
            Error.Code = error;
            Error.Description = message;
        }

        /// <summary>
        /// Always false
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Error
        /// </summary>
        public NEndNegativeJson.Error Error { get; set; }
    }
}

namespace Usbdrv.NEndNegativeJson
{
    public class Error
    {
        public Json.Error Code { get; set; }
        public string Description { get; set; }
    }
}
