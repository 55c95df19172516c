/*
 * Shared application ID and 16-byte key array; static readonly fixes only the array reference.
 */
namespace Alrimex.Rfid.Twn4.Data;

public static class DesfireConstants
{
    public const int DefaultAID = 0x53324E;

    public static readonly byte[] DefaultKey = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
}
