/*
 * Tag type codes, with NOTAG at 0, low-frequency types from 0x40 to 0x5A, and high-frequency types
 * from 0x80 to 0x8A.
 */
namespace Alrimex.Rfid.Twn4;

public enum Twn4TagType
{
    NOTAG = 0x00,

    // 64 bit
    LFTAG_EM4102 = 0x40,
    LFTAG_HITAG1S = 0x41,
    LFTAG_HITAG2 = 0x42,
    LFTAG_EM4150 = 0x43,
    LFTAG_AT5555 = 0x44,
    LFTAG_ISOFDX = 0x45,
    LFTAG_EM4026 = 0x46,
    LFTAG_HITAGU = 0x47,
    LFTAG_EM4305 = 0x48,

    // 96 bit
    LFTAG_HIDPROX = 0x49,
    LFTAG_TIRIS = 0x4A,

    // 128 bit
    LFTAG_COTAG = 0x4B,
    LFTAG_IOPROX = 0x4C,
    LFTAG_INDITAG = 0x4D,
    LFTAG_HONEYTAG = 0x4E,
    LFTAG_AWID = 0x4F,
    LFTAG_GPROX = 0x50,
    LFTAG_PYRAMID = 0x51,
    LFTAG_KERI = 0x52,
    LFTAG_DEISTER = 0x53,

    // 256 bit
    LFTAG_CARDAX = 0x54,
    LFTAG_NEDAP = 0x55,

    // 512 bit
    LFTAG_PAC = 0x56,

    // variable number bit
    LFTAG_IDTECK = 0x57,
    LFTAG_ULTRAPROX = 0x58,
    LFTAG_ICT = 0x59,
    LFTAG_ISONAS = 0x5A,

    /// <summary>
    /// Every high-frequency value has bit 7 set. Every low-frequency value has bit 7 clear and bit
    /// 6 set, so value &amp; 0x80 tells the two groups apart.
    /// </summary>
    HFTAG_ISO14443A = 0x80,
    HFTAG_ISO14443B = 0x81,
    HFTAG_ISO15693 = 0x82,
    HFTAG_LEGIC = 0x83,
    HFTAG_HIDICLASS = 0x84,
    HFTAG_FELICA = 0x85,
    HFTAG_SRX = 0x86,
    HFTAG_NFCP2P = 0x87,
    HFTAG_BLE = 0x88,
    HFTAG_TOPAZ = 0x89,
    HFTAG_CTS = 0x8A
}
