/*
 * Small byte helpers: hex rendering with a chosen separator, and lazily appending one byte to a
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrimex.Rfid.Common.Helpers;

public static class ByteExtensions
{
    public static string ToHexString(this byte[] bytes, string separator = "")
    {
        // BitConverter gives upper-case pairs joined by dashes, e.g. 0A-FF; the default empty
        // separator turns that into 0AFF.
        return BitConverter.ToString(bytes).Replace("-", separator);
    }

    public static IEnumerable<byte> Concat(this IEnumerable<byte> array, byte value)
    {
        return array.Concat(new[] { value });
    }
}
