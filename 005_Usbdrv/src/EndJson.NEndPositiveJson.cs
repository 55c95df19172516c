/*
 * Builds the successful End message: MsgType End, Success true and a Params object that the caller
 * fills with the hash data, the Uid and the encrypted credential.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Usbdrv.Utils;

namespace Usbdrv
{
    /// <summary>
    ///  Positive response for biometric reading.
    /// </summary>
    public class EndPositiveJson : Message
    {
        public EndPositiveJson()
        {
            MsgType = Json.MessageType.End;
            Success = true;
            Params = new NEndPositiveJson.Params();
        }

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
        public string HashData { get; set; }

        /// <summary>
        /// Both byte arrays go through NewtonsoftHexBytesConverter instead of Json.NET's default
        /// Base64 handling of byte arrays.
        /// </summary>
        [JsonConverter(typeof(NewtonsoftHexBytesConverter))]
        public byte[] Uid { get; set; }

        [JsonConverter(typeof(NewtonsoftHexBytesConverter))]
        public byte[] EncryptedCredential { get; set; }
    }
}
