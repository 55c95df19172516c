namespace Usbdrv.ViewModels.Readers.Card.Utils
{
    internal static class ParityChecker
    {
        /// <summary>
        /// Values are sent to or received from the reader firmware, so inserting or reordering
        /// members changes the meaning of stored numbers.
        /// </summary>
        public enum Formats
        {
            //do not change order, matches firmware formats,
            _MIN = 0,
            AUTO = 0,
            CSN32,       // 1
            H10301,      // 2
            D10202,      // 3
            H10306,      // 4
            _35CORP1000, // 5
            H10304,      // 6
            H10304_REDERIA, // 7
            _48CORP1000, // 8
            _48BIDAIDEA, // 9
            RAW,         // 10
            /// <summary>
            /// RAW_LEGACY and the key formats lie outside the _MIN.._MAX range.
            /// </summary>
            _MAX = RAW,
            RAW_LEGACY,  // 11
            KEY4BIT,     // 12
            KEY8BIT,     // 13
        }

        /// <summary>
        /// Bits 0-16 must hold an even number of ones and bits 17-33 an odd number. A 34-bit frame
        /// is checked with no separate parity bits.
        /// </summary>
        internal static bool CheckH10306(byte[] raw, int bitoffset)
        {
            // 17bit even parity, MSB~LSB, no parity bit, 3-19 bit wiegand
            if ((Count1BitsMsb(raw, bitoffset, 17) & 1) != 0)
            {
                return false;
            }

            // 17bit odd parity, MSB~LSB, no parity bit, 20-36 bit wiegand
            if ((Count1BitsMsb(raw, bitoffset + 17, 17) & 1) == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// H10304 requires even parity over bits 0-18, and H10304_REDERIA requires the inverse.
        /// Both require odd parity over bits 18-36, so bit 18 is counted in both halves.
        /// </summary>
        internal static bool CheckH10304(byte[] raw, int bitoffset, Formats type)
        {
            // 19bit even parity, first bit is even parity of rest
            // 18bit odd parity, last bit is odd parity of rest
            // +-------+-------------+-+---------+-+
            // |0      |1          18|19       36|37|
            // |Even(1)|Fac8 CSN16  1|Odd(18) CSN16|
            // +-------+-------------+-+---------+-+
            int even1 = Count1BitsMsb(raw, bitoffset, 19) & 1;
            if (type == Formats.H10304 && even1 != 0)
            {
                return false;
            }

            if (type == Formats.H10304_REDERIA && even1 == 0)
            {
                return false;
            }

            if ((Count1BitsMsb(raw, bitoffset + 18, 19) & 1) == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Bits past the end of src count as zero.
        /// </summary>
        private static int Count1BitsMsb(byte[] src, int ix, int count)
        {
            int cnt = 0;
            while (count-- != 0)
            {
                cnt += BitManipulation.BitGetMsb(src, ix++) ? 1 : 0;
            }
            return cnt;
        }
    }
}
