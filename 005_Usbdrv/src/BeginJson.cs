using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Usbdrv
{
    /// <summary>
    /// Informs about start of tag reading.
    /// </summary>
    public class BeginJson
    {
        /// <summary>
        /// Always Begin.
        /// </summary>
        public Json.MessageType MsgType { get; set; }
    }
}
