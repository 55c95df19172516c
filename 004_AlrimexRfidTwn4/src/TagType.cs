/*
 * Tag identifiers in numbered blocks: -1 for unknown, then 0 to 5, 0x10 to 0x17, 0x20 to 0x25 and
 * 0x30. Only some members carry Description attributes as display names.
 */
using System.ComponentModel;

namespace Alrimex.Rfid.Twn4;

public enum TagType
{
    TAGID_TYPE_UNKNOWN = -1,
    [Description("EMarine")]
    TAGID_TYPE_EM41XX = 0,
    [Description("HID Prox")]
    TAGID_TYPE_HIDPROX = 1,
    /// <summary>
    /// Members without a Description attribute, like this one, carry no display label.
    /// </summary>
    TAGID_TYPE_HIDPROX_REDERIA = 2,
    TAGID_TYPE_HIDPROX_RAW = 3,
    TAGID_TYPE_HIDPROX_RAW_LEGACY = 4,

    [Description("Hitag 2")]
    TAGID_TYPE_HITAG2 = 5,

    [Description("ISO14443A")]
    TAGID_TYPE_ISO14443A = 0x10,
    [Description("ISO14443B")]
    TAGID_TYPE_ISO14443B = 0x11,
    TAGID_TYPE_ISO15693 = 0x12,
    [Description("Felica")]
    TAGID_TYPE_FELICA = 0x13,
    [Description("IClass")]
    TAGID_TYPE_HID_CSN = 0x14,
    [Description("SRX")]
    TAGID_TYPE_SR = 0x15,
    TAGID_TYPE_LEGIC = 0x16,
    TAGID_TYPE_ISO14443A_SEC = 0x17,
    [Description("MobileKey")]
    TAGID_TYPE_MOBILEKEY = 0x20,
    [Description("Cepas")]
    TAGID_TYPE_CEPAS = 0x21,
    [Description("SIO")]
    TAGID_TYPE_HID_PAC = 0x22,
    TAGID_TYPE_HID_PAC_RAW = 0x23,
    TAGID_TYPE_HID_SEOS = 0x24,
    TAGID_TYPE_HID_MIFARE = 0x25,
    TAGID_TYPE_WIEGAND = 0x30
}
