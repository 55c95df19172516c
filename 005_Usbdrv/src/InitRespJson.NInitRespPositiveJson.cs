/*
 * Builds the successful InitRes reply, whose Result carries only the driver version.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Usbdrv
{
    /// <summary>
    /// Positive response for initialization request.
    /// </summary>
    public class InitRespPositiveJson : Message
    {
        public InitRespPositiveJson()
        {
            MsgType = Json.MessageType.InitRes;
            Success = true;

            Result = new NInitRespPositiveJson.Result();
        }

        /// <summary>
        /// Always True
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Result.
        /// </summary>
        public NInitRespPositiveJson.Result Result {  get; set; }
    }
}

namespace Usbdrv.NInitRespPositiveJson
{
    public class Result
    {
        /// <summary>
        /// The property is get-only and computed from Version.Driver on each read, so the
        /// serialized reply reports the current value and nothing can set it.
        /// </summary>
        public string DriverVersion { get { return Version.Driver; } }
    }
}
