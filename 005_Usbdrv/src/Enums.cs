/*
 * Numeric constants for a reader message protocol: characteristic handles, HIP command codes,
 * parse error kinds, and TLV field types, events, statuses and options.
 */
using System;

namespace Usbdrv
{
    internal enum CharacteristicHandle
    {
        /// <summary>
        /// Handles are explicit and not consecutive, so any new entry needs its own explicit value.
        /// </summary>
        APP_VERSION     = 12,
        MTOH_CMD        = 15,
        MTOH_DATA0      = 17,
        MTOH_DATA1      = 19,
        MTOH_DATA2      = 21,
        HTOM_CMD        = 23,
        HTOM_DATA0      = 25,
        HTOM_DATA1      = 27,
        HTOM_DATA2      = 29,
        HTOM_ACK        = 31,
        HTOM_IND        = 33
    }

    /// <summary>
    /// Each response code is its request code with the 0x80 bit set, so GetPubKeyReq 0x04 pairs
    /// with GetPubKeyRsp 0x84; Disconnect 0x06 has no response entry.
    /// </summary>
    internal enum HIPMessageCommand
    {
        // Client -> HDP Server
        GetInfoReq          = 0x01,
        StartSecureReq      = 0x02,
        IdentifyReq         = 0x03,
        GetPubKeyReq        = 0x04,
        GetCredentialsReq   = 0x05,
        Disconnect          = 0x06,

        // HDP Server -> Client
        GetInfoRsp          = 0x81,
        StartSecureRsp      = 0x82,
        IdentifyRsp         = 0x83,
        GetPubKeyRsp        = 0x84,
        GetCredentialsRsp   = 0x85
    }

    /// <summary>
    /// Implicit values start at 0 in declaration order, so reordering members changes their
    /// numbers.
    /// </summary>
    public enum ParseError
    {
        InvalidHeaderSize,
        InvalidCrc,
        InvalidCommand,
        InvalidKeyId,
        InvalidMsgType,
        InvalidDataLength
    }

    /// <summary>
    /// Explicit codes 0x00 through 0x0D with no gaps, one per TLV element kind.
    /// </summary>
    public enum TLVMessageType
    {
        Status          = 0x00,
        Event           = 0x01,
        Version         = 0x02,
        Location        = 0x03,
        Name            = 0x04,
        Pubkey          = 0x05,
        Keyid           = 0x06,
        Random          = 0x07,
        Pin             = 0x08,
        Authid          = 0x09,
        Secret          = 0x0A,
        Purpose         = 0x0B,
        Algo            = 0x0C,
        Counter         = 0x0D
    }

    public enum TLVMessageAlgo
    {
        NotSecure = 0,
        Secure
    }

    /// <summary>
    /// Implicit numbering: AuthSuccess is 0 and DoorLocked is 10, and inserting a member shifts
    /// every value after it.
    /// </summary>
    public enum TLVMessageEvent
    {
        AuthSuccess = 0,
        AuthTimeout,
        AuthFailed,
        InvalidAuthId,
        InvalidPin,
        InvalidCard,
        InvalidFinger,
        UsePin,
        UseCard,
        DoorOpened,
        DoorLocked
    }

    public enum TLVMessagePurpose
    {
        NotSpecified = 0,
        DoorOpen
    }

    /// <summary>
    /// Ok is 0 and the rest count up from 1, ending with InvalidPurpose at 13.
    /// </summary>
    public enum TLVMessageStatus
    {
        Ok = 0,
        MACBlocked,
        InvalidMsgType,
        AlreadySecured,
        NotSecured,
        Unathorized,
        InvalidAlgo,
        InvalidKeyId,
        InvalidSecret,
        InvalidPubKey,
        InvalidPin,
        ExpiredPin,
        InvalidAuthId,
        InvalidPurpose
    }
}
