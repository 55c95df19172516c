/*
 * Validates and converts between hex strings and byte arrays. TryParse checks the string against
 * the regex, upper-cases it and passes it to FastAsciiToBytes, which only maps upper-case letters
 * correctly. The bit-count overload of BytesToHex trims leading zeros and then pads to the number
 * of digits the bits need.
 */
using System;
using System.Text.RegularExpressions;

namespace Alrimex.Rfid.Common.Helpers;

public class HexConvertor
{
    /// <summary>
    /// Matches one or more whole digit pairs in either case, so empty and odd-length strings fail.
    /// </summary>
    private static readonly Regex validationRegex = new(
        "^([0-9a-f]{2})+$",
        RegexOptions.Compiled |
        RegexOptions.CultureInvariant |
        RegexOptions.IgnoreCase);

    public static bool IsValid(string credential) => validationRegex.IsMatch(credential);

    public static bool TryParse(string credential, out byte[]? output)
    {
        output = null;

        if (!HexConvertor.IsValid(credential))
        {
            return false;
        }

        try
        {
            // Upper-casing is required because GetHexVal maps letters by subtracting '7', which
            // fits only 'A' to 'F'.
            output = FastAsciiToBytes(credential.ToUpperInvariant());
        }
        catch (Exception e)
        {
            return false;
        }

        return true;
    }

    public static byte[] FastAsciiToBytes(string ascii)
    {
        if (ascii.Length % 2 == 1)
        {
            throw new Exception("ASCII data cannot have an odd number of digits");
        }

        byte[] bytes = new byte[ascii.Length >> 1];

        for (int i = 0; i < (ascii.Length >> 1); i++)
        {
            bytes[i] = (byte)((GetHexVal(ascii[i << 1]) << 4) + (GetHexVal(ascii[(i << 1) + 1])));
        }

        return bytes;
    }

    private static int GetHexVal(char hex)
    {
        // Characters below ':' are digits and have '0' subtracted; all others are taken as
        // upper-case letters, e.g. 'B' (66) minus '7' (55) gives 11. No range check is made here.
        return hex - (hex < ':' ? '0' : '7');
    }

    public static string BytesToHex(byte[] bytes)
    {
        return BitConverter.ToString(bytes).Replace("-", "");
    }

    public static string BytesToHex(byte[] bytes, int bitCount)
    {
        var str = HexConvertor.BytesToHex(bytes);

        // Four bits per hex digit, rounded up: 10 bits needs 3 digits, so bytes 01 FF become
        // "1FF". PadLeft never truncates, so wider values keep all their digits.
        var length = (int)Math.Ceiling(bitCount / 4d);

        return str.TrimStart('0').PadLeft(length, '0');
    }
}
