/*
 * Wraps a reader reply: the ASCII text is converted once to bytes, and byte 0 holds the status.
 * Typed getters read fixed offsets or length-prefixed fields from the buffer, and result classes
 * call them with their own offsets.
 */
using Alrimex.Rfid.Twn4.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Alrimex.Rfid.Twn4.Data;

public class SimpleProtocolResult
{
    public enum ErrorCode
    {
        /// <summary>
        /// Stop transaction (no error).
        /// </summary>
        None = 0x00,

        /// <summary>
        /// Required function is not present in current FW.
        /// </summary>
        UnknownFunction = 0x01,

        /// <summary>
        /// Missing parameter.
        /// </summary>
        MissingParameter = 0x02,

        /// <summary>
        /// Unused parameters.
        /// </summary>
        UnusedParameters = 0x03,

        /// <summary>
        /// Function not available.
        /// </summary>
        InvalidFunction = 0x04,

        /// <summary>
        /// Packet not correct.
        /// </summary>
        Parser = 0x05,

        /// <summary>
        /// Undefined ErrorCode
        /// </summary>
        Unknown = 999
    }

    public byte[] Buffer
    {
        get;
    }
    public string Ascii
    {
        get;
    }

    public SimpleProtocolResult(string ascii)
    {
        Ascii = ascii;
        Buffer = SimpleProtocolHelper.AsciToBytes(ascii);
    }

    public override string ToString()
    {
        return Ascii;
    }

    /// <summary>
    /// Checks only the upper bound; a negative index throws the array's IndexOutOfRangeException
    /// instead.
    /// </summary>
    public byte GetByte(int index)
    {
        if (index >= Buffer.Length)
        {
            throw new InvalidOperationException("Not enough data in result");
        }
        return Buffer[index];
    }

    public int RawError => GetByte(0);
    /// <summary>
    /// Raw values above 5 map to Unknown, so the cast yields only declared members; for example,
    /// 0x07 gives Unknown.
    /// </summary>
    public ErrorCode Error => RawError > 5 ? ErrorCode.Unknown : (ErrorCode)RawError;
    public bool StatusOk => Error == ErrorCode.None;
    /// <summary>
    /// Exactly two bytes means the status plus one more byte and nothing else.
    /// </summary>
    public bool IsEmpty => StatusOk && Buffer.Length == 2;

    /// <summary>
    /// Needs byte 1 to exist; a one-byte OK reply throws here.
    /// </summary>
    public bool IsSuccess => StatusOk && GetByte(1) == 1;

    /// <summary>
    /// A length of -1 means to the end. Skip and Take clamp, so an out-of-range request returns
    /// fewer bytes, or none, without throwing.
    /// </summary>
    public byte[] GetBytes(int index, int length = -1)
    {
        if (length == -1)
        {
            length = Buffer.Length - index;
        }

        return Buffer.Skip(index).Take(length).ToArray();
    }

    public void ThrowIfError()
    {
        if (!StatusOk)
        {
            throw new Twn4Exception(Error);
        }
    }

    /// <summary>
    /// The byte at index is a count. Example: buffer 00 01 03 41 42 43 with index 2 returns 41 42
    /// 43.
    /// </summary>
    public byte[] GetBytesArray(int index)
    {
        byte length = GetByte(index);
        return GetBytes(index + 1, length);
    }

    /// <summary>
    /// With that example buffer, GetText(2) returns "ABC".
    /// </summary>
    public string GetText(int index)
    {
        byte[] bytes = GetBytesArray(index);
        return Encoding.ASCII.GetString(bytes);
    }

    /// <summary>
    /// Starts at buffer index 1, after the status byte, and throws if fewer than length bytes
    /// follow.
    /// </summary>
    public string GetString(int length)
    {
        return Encoding.ASCII.GetString(Buffer, 1, length);
    }

    /// <summary>
    /// BitConverter uses the platform's byte order and throws unless four bytes remain from index.
    /// </summary>
    public uint GetUInt32(int index)
    {
        return BitConverter.ToUInt32(Buffer, index);
    }

    public ushort GetUInt16(int index)
    {
        return BitConverter.ToUInt16(Buffer, index);
    }

    /// <summary>
    /// A count byte followed by 4-byte records. Example: count 2 at index 2 needs at least 11
    /// buffer bytes. Because this is an iterator, the check runs on first enumeration, not at the
    /// call.
    /// </summary>
    public IEnumerable<uint> GetUInt32Array(int index)
    {
        byte len = GetByte(index);
        if (Buffer.Length < index + 1 + (len * 4))
        {
            throw new IndexOutOfRangeException("Buffer shorter then expected number of records");
        }

        for (int i = 0; i < len; i++)
        {
            yield return GetUInt32(index + 1 + (i * 4));
        }
    }
}
