/*
 * Decodes a get-version reply into hardware version bytes, a 7-byte UID, a DESFire generation and
 * a random-ID flag, all set once in the constructor.
 */
using System.Linq;

namespace Alrimex.Rfid.Twn4.Data;

public class DesfireGetVersionResult
{
    public readonly byte HwType;
    public readonly byte HwMajorVersion;
    public readonly byte HwMinorVersion;
    public readonly byte[] UID;
    public readonly TagSubType Type;
    public readonly bool IsRandom;

    public DesfireGetVersionResult(SimpleProtocolResult result)
    {
        HwType = result.GetByte(3);
        HwMajorVersion = result.GetByte(5);
        HwMinorVersion = result.GetByte(6);

        // Skip and Take clamp silently, so a short reply gives a shorter UID without throwing,
        // unlike GetByte.
        UID = result.GetBytes(22, 7);
        Type = DetectType();
        IsRandom = DetectRandomId();
    }

    private TagSubType DetectType()
    {
        // Example: major 0x42 with minor 0x00 gives EV2; any nonzero minor version gives Unknown.
        if(HwMajorVersion == 0x01 && HwMinorVersion == 0x00)
        {
            return TagSubType.DesfireEV1;
        }
        if(HwMajorVersion is 0x12 or 0x42 && HwMinorVersion is 0x00)
        {
            return TagSubType.DesfireEV2;
        }
        if(HwMajorVersion is 0x33 && HwMinorVersion is 0x00)
        {
            return TagSubType.DesfireEV3;
        }
        if (HwMajorVersion is 0x30 && HwMinorVersion is 0x00)
        {
            return TagSubType.DesfireLight;
        }
        return TagSubType.Unknown;
    }
    private bool DetectRandomId()
    {
        // True only for seven zero bytes; a shorter UID never matches.
        return UID?.SequenceEqual(new byte[7]) ?? false;
    }
}
