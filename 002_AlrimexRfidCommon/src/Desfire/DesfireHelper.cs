/*
 * Converts DESFire application IDs between a uint and a three-byte big-endian array. Only the low
 * 24 bits of the uint are kept.
 */
using System;
using System.Buffers.Binary;

namespace Alrimex.Rfid.Common.Desfire;

public static class DesfireHelper
{
    public static byte[] AidToBytes(uint aid) =>
    [
        (byte)((aid >> 16) & 0xFF),
        (byte)((aid >> 8) & 0xFF),
        (byte)((aid >> 0) & 0xFF)
    ];

    public static uint BytesToAid(byte[] bytes)
    {
        if (bytes.Length != 3)
        {
            throw new ArgumentOutOfRangeException("AID must ne 3 bytes long");
        }

        // A leading zero pads the three bytes to four so the big-endian read gives the 24-bit
        // value, e.g. 01 02 03 gives 0x010203.
        return BinaryPrimitives.ReadUInt32BigEndian([0, bytes[0], bytes[1], bytes[2]]);
    }
}
