/*
 * Holds application key settings, key count and key type, either read from a reply or set by hand.
 * Serialises them in that order for requests.
 */
using Alrimex.Rfid.Common.Desfire;
using Alrimex.Rfid.Twn4.Utils;
using System.Diagnostics.CodeAnalysis;

namespace Alrimex.Rfid.Twn4.Data;

public class DesfireMasterKeySettings
{
    /// <summary>
    /// <para>Default: 0xF</para>
    /// </summary>
    public DesfireKeySettings KeySettings
    {
        get; set;
    }

    /// <summary>
    /// <para>Number of keys of the application.</para>
    /// <para>Default value: 1</para>
    /// </summary>
    public int NumberOfKeys { get; set; }

    /// <summary>
    /// <para>Default Master Key Type: Triple DES</para>
    /// </summary>
    public DesfireKey.KeyTypes KeyType
    {
        get; set;
    }

    /// <summary>
    /// Leaves KeySettings null; ToTwn4Hex and Clone need it set first.
    /// </summary>
    public DesfireMasterKeySettings()
    {
        
    }

    /// <summary>
    /// Byte 2 is the settings byte, bytes 3 to 6 the key count read by BitConverter in platform
    /// byte order, and byte 7 the key type.
    /// </summary>
    public DesfireMasterKeySettings(SimpleProtocolResult result)
    {
        KeySettings = new DesfireKeySettings(result.GetByte(2));
        NumberOfKeys = (int)result.GetUInt32(3);
        KeyType = (DesfireKey.KeyTypes)result.GetByte(7);
    }

    public string ToTwn4Hex()
    {
        return KeySettings.ToTwn4Hex() + Twn4Convertor.ToTwn4UInt32(NumberOfKeys) + Twn4Convertor.ToTwn4Hex(KeyType);
    }

    public static readonly DesfireMasterKeySettings Default = new()
    {
        KeySettings = DesfireKeySettings.Default,
        KeyType = DesfireKey.KeyTypes.Des3K3,
        NumberOfKeys = 1
    };

    /// <summary>
    /// Copies KeySettings as well, so editing a clone of the shared Default leaves Default
    /// unchanged.
    /// </summary>
    public DesfireMasterKeySettings Clone()
    {
        var clone = (DesfireMasterKeySettings)MemberwiseClone();
        clone.KeySettings = KeySettings.Clone();
        return clone;
    }
}
