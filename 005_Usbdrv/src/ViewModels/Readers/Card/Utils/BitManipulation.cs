/*
 * Copies bit ranges between byte arrays using MSB-first numbering, where bit 0 is the top bit of
 * byte 0.
 */
using System;

namespace Usbdrv.ViewModels.Readers.Card.Utils
{
    internal static class BitManipulation
    {
        /// <summary>
        /// The result is right-aligned in whole bytes. For count 35, five bytes are made and
        /// destSkip is 5, so the copied bits occupy positions 5..39 and the top five bits stay 0.
        /// </summary>
        public static byte[] BitsCopyMsbLsb(byte[] bytes, int count, int skip)
        {
            int destBytesCount = (int)Math.Ceiling(count / 8.0);
            byte[] dest = new byte[destBytesCount];
            int destSkip = destBytesCount * 8 - count;

            for (int i = 0; i < count; i++)
            {
                bool bit = BitGetMsb(bytes, skip + i);
                BitSetMsb(dest, i + destSkip, bit);
            }

            return dest;
        }

        /// <summary>
        /// An index past the end of the array reads as 0 instead of throwing, so short sources are
        /// zero-extended.
        /// </summary>
        public static bool BitGetMsb(byte[] bytes, int index)
        {
            byte mask = (byte)(0x80 >> (index & 7));
            int byteIndex = index >> 3;
            bool bret;
            if (byteIndex >= bytes.Length)
            {
                bret = false;
            }
            else
            {
                bret = (bytes[byteIndex] & mask) != 0;
            }

            return bret;
        }

        private static void BitSetMsb(byte[] bytes, int index, bool value)
        {
            byte mask = (byte)(0x80 >> (index & 7));
            int byteIndex = index >> 3;

            if (value)
            {
                bytes[byteIndex] |= mask;
            }
            else
            {
                bytes[byteIndex] &= (byte)~mask;
            }
        }
    }
}
