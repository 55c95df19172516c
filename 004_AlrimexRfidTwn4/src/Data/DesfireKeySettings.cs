using Alrimex.Rfid.Twn4.Utils;
using System.Diagnostics.CodeAnalysis;

namespace Alrimex.Rfid.Twn4.Data;

public class DesfireKeySettings
{
    /// <summary>
    /// Bit set value: 0
    /// Master key needs to authenticate to change key or flip this bit to set value: 1. 
    /// <para>
    /// If this setting is changeable or not depends on bit 3. 
    /// When bit 3 is "0", this bit can only be changed by authenticating with the Master Key. 
    /// When bit3 is "1", this bit can be changed by authenticating with any key.
    /// </para>
    /// </summary>
    public bool AllowChangeMasterKey;

    /// <summary>
    /// Bit set value:1
    /// System needs to authenticate for access to files
    /// System needs to authenticate to unlock file operations flip this bit to set value: 2.
    /// </summary>
    public bool FreeDirectoryList;

    /// <summary>
    /// Bit set value:2
    /// System needs to authenticate to create, change or delete files, flip this bit to set value: 4.
    /// </summary>
    public bool FreeCreateDelete;

    /// <summary>
    /// Bit set value:3
    /// Configuration can be changed, flip this bit to set value: 8.
    /// </summary>
    public bool ConfigurationChangeable;

    /// <summary>
    /// Bit set value: from 4-7
    /// Change access rights for other application keys
    /// 
    /// The upper nibble bits 4…7 change the access rights for the other application keys, and can take the following values:
    /// 0x0 - all other application keys required PICC master key authentication for a change;
    /// 0x1 - all other application keys required application master key authentication for a change;
    /// 0x2 - all other application keys required application key 2 (application auth key) authentication for a change;
    /// ….
    /// 0xD - all other application keys required application key 13 authentication for a change;
    /// 0xE - all other application keys can be changed without authentication;
    /// 0xF - none of the application keys can be changed and they are frozen.
    /// 
    /// Note that this setting allows the change of all by twn4 defined keys except the master key.
    /// </summary>
    public byte ChangeKeyAccessRights;

    public DesfireKeySettings()
    {
        
    }

    /// <summary>
    /// Splits the byte into bit flags; example 0x0F sets all four flags with ChangeKeyAccessRights
    /// 0, 0x2B gives rights 2 with bits 0, 1 and 3 set.
    /// </summary>
    public DesfireKeySettings(byte raw)
    {
        // Raw keeps the byte it was built from and is not updated when the fields change later, so
        // ToTwn4Hex, not Raw, reflects edits.
        Raw = raw;
        ChangeKeyAccessRights = (byte)((raw >> 4) & 0xF);
        ConfigurationChangeable = raw.GetBit(3);
        FreeCreateDelete = raw.GetBit(2);
        FreeDirectoryList = raw.GetBit(1);
        AllowChangeMasterKey = raw.GetBit(0);
    }

    public byte Raw { get; set; }

    /// <summary>
    /// <para>Default value: 0xF (bit 0-3 set = 1, bit 4-7 set = 0x0)</para>
    /// </summary>
    public static readonly DesfireKeySettings Default = new(0b1111);

    public string ToTwn4Hex()
    {
        // Rebuilds the byte from the fields; rights are masked to a nibble so a value over 15
        // cannot overwrite the flag bits.
        return (((ChangeKeyAccessRights & 0xF) << 4) | (ConfigurationChangeable ? 1 : 0) << 3 | (FreeCreateDelete ? 1 : 0) << 2 | (FreeDirectoryList ? 1 : 0) << 1 | (AllowChangeMasterKey ? 1 : 0)).ToString("X2");
    }

    public DesfireKeySettings Clone()
    {
        // Shallow copy is enough here since every field is a value type.
        return (DesfireKeySettings)MemberwiseClone();
    }
}
