/*
 * Wraps one hex-text reply from the reader, keeping both the text and its decoded bytes. Byte 0 is
 * the status, where 0 means success. Readers fetch single bytes, tails, or length-prefixed fields
 * by index.
 */
using System;
using System.Linq;
using System.Text;

namespace Usbdrv.ViewModels.Readers.Card.Twn4
{
    public class SimpleProtocolResult
    {
        public byte[] Buffer { get; }

        public string Ascii { get; }

        public SimpleProtocolResult(string ascii)
        {
            Ascii = ascii;
            Buffer = SimpleProtocol.AsciToBytes(ascii);
        }

        public override string ToString()
        {
            return Ascii;
        }

        /// <summary>
        /// Only the upper bound is checked here; a short reply throws InvalidOperationException
        /// rather than returning a default.
        /// </summary>
        public byte GetByte(int index)
        {
            if (index >= Buffer.Length)
            {
                throw new InvalidOperationException("Not enough data in result");
            }
            return Buffer[index];
        }

        public bool StatusOk => GetByte(0) == 0;

        /// <summary>
        /// A successful reply of exactly two bytes counts as empty.
        /// </summary>
        public bool IsEmpty => StatusOk && Buffer.Length == 2;

        /// <summary>
        /// Skip and Take do not throw on a short buffer, so a range past the end silently yields
        /// fewer bytes, unlike GetByte.
        /// </summary>
        public byte[] GetBytes(int index, int length = -1)
        {
            if (length == -1)
            {
                length = Buffer.Length - index;
            }

            return Buffer.Skip(index).Take(length).ToArray();
        }

        /// <summary>
        /// The byte at index gives the field length, and the data follows it. For example, 03 41 42
        /// 43 at index 0 gives three bytes.
        /// </summary>
        public byte[] GetBytesArray(int index)
        {
            byte length = GetByte(index);
            return GetBytes(index + 1, length);
        }

        public string GetText(int index)
        {
            byte[] bytes = GetBytesArray(index);
            return Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// Same field layout as GetText, but Encoding.GetString throws ArgumentOutOfRangeException
        /// when the length byte runs past the buffer, whereas GetText returns the bytes that exist.
        /// </summary>
        public string GetString(int index)
        {
            byte length = GetByte(index);
            return Encoding.ASCII.GetString(Buffer, index + 1, length);
        }
    }
}
