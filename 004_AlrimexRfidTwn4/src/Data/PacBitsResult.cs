/*
 * Reads the bit and byte lengths from bytes 2 and 3. Bytes takes everything from index 4 on and is
 * not trimmed to ByteLength.
 */
namespace Alrimex.Rfid.Twn4.Data;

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
