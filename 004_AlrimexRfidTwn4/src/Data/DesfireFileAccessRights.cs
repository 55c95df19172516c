using Alrimex.Rfid.Twn4.Utils;

namespace Alrimex.Rfid.Twn4.Data;

/// <summary>
/// Format: ReadAccess followed by WriteAccess followed by ReadWriteAccess followed by ChangeAccess, one nibble each.
/// </summary>
public class DesfireFileAccessRights
{
    /// <summary>
    /// Requires authentication for communication
    /// </summary>
    public enum AccessCondition
    {
        /// <summary>
        /// Requires authentication using key 0
        /// </summary>
        Key0 = 0x0,
        /// <summary>
        /// Requires authentication using key 1
        /// </summary>
        Key1 = 0x1,
        /// <summary>
        /// Requires authentication using key 2
        /// </summary>
        Key2 = 0x2,
        /// <summary>
        /// Requires authentication using key 3
        /// </summary>
        Key3 = 0x3,
        /// <summary>
        /// Requires authentication using key 4
        /// </summary>
        Key4 = 0x4,
        /// <summary>
        /// Requires authentication using key 5
        /// </summary>
        Key5 = 0x5,
        /// <summary>
        /// Requires authentication using key 6
        /// </summary>
        Key6 = 0x6,
        /// <summary>
        /// Requires authentication using key 7
        /// </summary>
        Key7 = 0x7,
        /// <summary>
        /// Requires authentication using key 8
        /// </summary>
        Key8 = 0x8,
        /// <summary>
        /// Requires authentication using key 9
        /// </summary>
        Key9 = 0x9,
        /// <summary>
        /// Requires authentication using key 10
        /// </summary>
        Key10 = 0xA,
        /// <summary>
        /// Requires authentication using key 11
        /// </summary>
        Key11 = 0xB,
        /// <summary>
        /// Requires authentication using key 12
        /// </summary>
        Key12 = 0xC,
        /// <summary>
        /// Requires authentication using key 13
        /// </summary>
        Key13 = 0xD,

        /// <summary>
        /// Free access
        /// </summary>
        Free = 0xE,

        /// <summary>
        /// Access denied in any case
        /// </summary>
        Deny = 0xF
    }

    public AccessCondition Read;
    public AccessCondition Write;
    public AccessCondition ReadWrite;
    public AccessCondition Change;

    /// <summary>
    /// Packs the four conditions into one 16-bit value, Read in the top nibble and Change in the
    /// bottom.
    /// </summary>
    public string ToTwn4Hex()
    {
        // Masking to 0xF keeps a stray enum value from spilling into a neighbouring nibble; index
        // 3 shifts by 12, index 0 by 0.
        int ConvertCondition(AccessCondition condition, int index)
        {
            int result = 0xF & (int)condition;
            result <<= (index * 4);
            return result;
        }

        // Example: Read=Key1, Write=Key2, ReadWrite=Free, Change=Key0 gives 0x12E0.
        int value = ConvertCondition(Read, 3) | ConvertCondition(Write, 2) | ConvertCondition(ReadWrite, 1) | ConvertCondition(Change, 0);

        return Twn4Convertor.ToTwn4Hex((ushort)value);
    }

    /// <summary>
    /// Shared instance with public fields; changing it changes every user of AllFree.
    /// </summary>
    public static readonly DesfireFileAccessRights AllFree = new()
    {
        Read = AccessCondition.Free,
        Write = AccessCondition.Free,
        ReadWrite = AccessCondition.Free,
        Change = AccessCondition.Free
    };
}
