using System;

namespace Alrimex.Rfid.Twn4.Utils
{
    static class BitManipulation
    {
        /// <summary>
        /// Bit n counted from the least significant bit.
        /// </summary>
        public static bool GetBit(this byte value, int n) => (value >> n & 1) != 0;

        /// <summary>
        /// Copies bits to the new byte array (from MSB1 bit 0 to MSB1 bit 23 & unused bits to zero).
        /// Unsed numbers of bits in the new byte array are on lowest significant positions. BIT0 mapped to lowest significant bits
        /// </summary>
        /// <param name="bytes">Orignal array of bytes (BIT0 mapped to lowest significant bits)</param>
        /// <param name="count">Number of bits to copy from orignal array (entire UID = 58 bits)</param>
        /// <param name="skip">Skip first N number of bits from orignal array (MSB bits2..24 = 23 bits)</param>
        /// <returns>Copied array of memory (BIT0 mapped to lowest significant bits)</returns>
        public static byte[] BitsCopyMsbLsb(byte[] bytes, int count, int skip)
        {
            int size = (int)Math.Ceiling(count / 8.0);
            byte[] rtn = new byte[size];
            int move = (size * 8) - count;

            for (int i = 0; i < count; i++)
            {
                bool bitVal = BitGetMsb(bytes, skip + i);
                BitSetMsb(rtn, i + move, bitVal);
            }

            return rtn;
        }

        /// <summary>
        /// Gets Value of Bit at arr[bitnum] where the "first" value of the bit sequence is at MSB then LSB
        /// </summary>
        /// <param name="bytes">array of bytes, where the numbering starts at left and is going right</param>
        /// <param name="index">bitnumber in the sequence of bits</param>
        public static bool BitGetMsb(byte[] bytes, int index)
        {
            byte bitIx = (byte)(0x80 >> (index & 7)); //no mater if it's signed or unsiged shift the MSB left beause we are manipulting with bit sequence, not with numeral value


            int arrBitNo = index >> 3; //divide byte to determine into which byte to work with
            // Reads past the end give false, so a short source yields zero bits instead of an
            // exception.
            if (arrBitNo >= bytes.Length)  //prevent IndexOutOfBounds of byte array
                return false;
            return (bytes[arrBitNo] & bitIx) != 0;        //return the bit of the byte as bool value
        }

        /// <summary>
        /// Sets Value of Bit at arr[bitnum] where the "first" value of the bit sequence is at MSB then LSB
        /// </summary>
        /// <param name="bytes">array of bytes, where the numbering starts at left and is going right</param>
        /// <param name="index">bitnumber in the sequence of bits</param>
        static void BitSetMsb(byte[] bytes, int index, bool value)
        {
            byte bitIx = (byte)(0x80 >> (index & 7)); //no mater if it's signed or unsiged shift the MSB left beause we are manipulting with bit sequence, not with numeral value

            int arrBitNo = index >> 3; //divide byte to determine into which byte to work with
            if (value)
            {
                bytes[arrBitNo] |= bitIx;
            }
            else
            {
                bytes[arrBitNo] &= (byte)~bitIx; //cleat bit
            }
        }
    }
}
