/*
 * Reads a PAC reply: the bit count is at byte 2, the byte count at byte 3, and every byte from
 * index 4 on is kept as data.
 */
namespace Usbdrv.ViewModels.Readers.Card.Twn4
{
    public class PacBitsResult
    {
        public int BitLength;
        public int ByteLength;
        public byte[] Bytes;

        public PacBitsResult(SimpleProtocolResult result)
        {
            BitLength = result.GetByte(2);
            ByteLength = result.GetByte(3);
            Bytes = result.GetBytes(4);
        }
    }
}
