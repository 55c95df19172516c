namespace Alrimex.Rfid.Twn4.Utils
{
    internal static class ParityChecker
    {
        public enum Formats
        {
            _MIN,
            AUTO = _MIN,
            /// <summary>
            /// CSN 32bit
            /// </summary>
            CSN32,
            /// <summary>
            /// HID 26bit standard
            /// </summary>
            H10301,
            /// <summary>
            /// curotec 26 bit
            /// </summary>
            D10202,
            /// <summary>
            /// HID 26bit iClass
            /// </summary>
            H10306,
            /// <summary>
            /// HID 35bit corporate 1000
            /// </summary>
            _35CORP1000,
            /// <summary>
            /// HID iClass 37bit
            /// </summary>
            H10304,
            /// <summary>
            /// rederia 37 bit
            /// </summary>
            H10304_REDERIA,
            /// <summary>
            /// HID 48bit corporate 1000
            /// </summary>
            _48CORP1000,
            /// <summary>
            /// HID 48bit corporate 1000 bidaidea
            /// </summary>
            _48BIDAIDEA,

            RAW,
            _MAX = RAW,
            RAW_LEGACY, // legacy behaviour of raw mode. use in case of problems

            KEY4BIT,
            KEY8BIT
        }

        /// <summary>
        /// Two 17-bit windows from bitoffset: bits 0..16 must have even weight, bits 17..33 odd.
        /// </summary>
        internal static bool CheckH10306(byte[] raw, int bitoffset)
        {
            int countfirst = Count1BitsMsb(raw, bitoffset, 17);
            int countsecond = Count1BitsMsb(raw, bitoffset + 17, 17);
            // first bit must goe even, second odd for parity
            if ((countfirst & 0x1) != 0) return false;
            if ((countsecond & 0x1) == 0) return false;
            return true;


        }

        /// <summary>
        /// The windows overlap by one bit (0..18 and 18..36); H10304 wants the first even, the
        /// REDERIA variant odd, both want the second odd.
        /// </summary>
        internal static bool CheckH10304(byte[] raw, int bitoffset, Formats type)
        {
            int countfirst = Count1BitsMsb(raw, bitoffset, 19);
            int countsecond = Count1BitsMsb(raw, bitoffset + 18, 19);

            if ((countfirst & 0x1) != 0 && type == Formats.H10304) return false; //both even
            if ((countfirst & 0x1) == 0 && type == Formats.H10304_REDERIA) return false; // both odd, variantyarnot
            if ((countsecond & 0x1) == 0) return false;

            return true;

        }

        /// <summary>
        /// Counts set bits MSB-first; past the array they count as zero.
        /// </summary>
        private static int Count1BitsMsb(byte[] src, int ix, int count)
        {
            int c = 0;

            while (count-- != 0)
            {
                c += BitManipulation.BitGetMsb(src, ix++) ? 1 : 0;
            }
            return c;
        }
    }
}
