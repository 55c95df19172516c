namespace Usbdrv.ViewModels.Readers.Card.Twn4
{
    /// <summary>
    /// TwnDI44TAG.h: interface for the HIDTAG class.
    /// Defines the TAGID_TYPE constants.
    /// </summary>
    public enum TagType
    {
        /// <summary>
        /// Used where no type is known.
        /// </summary>
        TAGID_TYPE_UNKNOWN = -1,

        TAGID_TYPE_EM41XX = 0x00,			// low freq
        TAGID_TYPE_HIDPROX = 0x01,			// low freq

        /// <summary>
        /// A HID prox tag with a 32-bit internal UID derived from its 26 bits.
        /// </summary>
        TAGID_TYPE_HIDPROX_REDERIA = 0x02, // low freq HID prox tag with 32 bit internal UID derived from 26-bits

        TAGID_TYPE_HIDPROX_RAW = 0x03,

        TAGID_TYPE_HIDPROX_RAW_LEGACY = 0x04,

        TAGID_TYPE_HITAG2 = 0x05,			// low freq

        /// <summary>
        /// ReadTag sends only ISO14443A and HID CSN through the PAC, mobile key and random-ID
        /// steps.
        /// </summary>
        TAGID_TYPE_ISO14443A = 0x10,		// high freq
        /// <summary>
        /// ReadTag treats this type as CEPAS and reads the purse instead of the UID.
        /// </summary>
        TAGID_TYPE_ISO14443B = 0x11, // high freq
        TAGID_TYPE_ISO15693 = 0x12, // high freq
        TAGID_TYPE_FELICA = 0x13, // high freq
        TAGID_TYPE_HID_CSN = 0x14, // HID CSN iClass or MiFare high freq
        TAGID_TYPE_SR = 0x15, // high freq
        TAGID_TYPE_LEGIC = 0x16, // HF legic
        TAGID_TYPE_ISO14443A_SEC = 0x17, // high freq that decodes PAC bits

        TAGID_TYPE_MOBILEKEY = 0x20, // high freq mobile phone

        TAGID_TYPE_CEPAS = 0x21, // high freq cepas tag SN

        TAGID_TYPE_HID_PAC = 0x22, // high freq HIDSEOS decoded PAC bits
        TAGID_TYPE_HID_PAC_RAW = 0x23, // high freq HIDSEOS raw PAC bits

        TAGID_TYPE_HID_SEOS = 0x24,
        TAGID_TYPE_HID_MIFARE = 0x25,

        TAGID_TYPE_WIEGAND = 0x30, // Reserved for internal use
    };

    /// <summary>
    /// A separate numbering from TagType, with low frequency types in the 0x40 range and high
    /// frequency types in the 0x80 range.
    /// </summary>
    public enum Twn4TagType
    {
        NOTAG = 0x00,

        LFTAG_EM4102 = 0x40,
        LFTAG_HITAG1S = 0x41,
        LFTAG_HITAG2 = 0x42,
        LFTAG_EM4150 = 0x43,
        LFTAG_AT5555 = 0x44,
        LFTAG_ISOFDX = 0x45,
        LFTAG_EM4026 = 0x46,
        LFTAG_HITAGU = 0x47,
        LFTAG_EM4305 = 0x48,
        LFTAG_HIDPROX = 0x49,
        LFTAG_TIRIS = 0x4A,
        LFTAG_COTAG = 0x4B,
        LFTAG_IOPROX = 0x4C,
        LFTAG_INDITAG = 0x4D,
        LFTAG_HONEYTAG = 0x4E,
        LFTAG_AWID = 0x4F,
        LFTAG_GPROX = 0x50,
        LFTAG_PYRAMID = 0x51,
        LFTAG_KERI = 0x52,
        LFTAG_DEISTER = 0x53,
        LFTAG_CARDAX = 0x54,
        LFTAG_NEDAP = 0x55,
        LFTAG_PAC = 0x56,
        LFTAG_IDTECK = 0x57,
        LFTAG_ULTRAPROX = 0x58,
        LFTAG_ICT = 0x59,
        LFTAG_ISONAS = 0x5A,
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
}
