using System.Collections.Generic;

namespace Usbdrv
{
    /// <summary>
    /// A parsed request: its command and TLV entries.
    /// </summary>
    internal class HIPMessage
    {
        public HIPMessageCommand Command { get; set; }
        public List<TLVMessage> Messages { get; } = new List<TLVMessage>();
    }
}
