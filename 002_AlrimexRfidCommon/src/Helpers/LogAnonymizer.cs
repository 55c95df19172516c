/*
 * Masks the middle of strings for logging and leaves their ends visible.
 */
using System;
using System.Linq;

namespace Alrimex.Rfid.Common.Helpers;

public static class LogAnonymizer
{
    public static string Anonymize(this string str) => AnonymizeString(str, true);

    public static string AnonymizeString(string str, bool preserveLength = true)
    {
        // Null and strings of four characters or fewer come back unchanged.
        if (str == null || str.Length <= 4)
        {
            return str;
        }

        // A quarter of the length plus one is kept at each end: a 10-character string keeps 3 + 3
        // and masks 4, e.g. abc****hij.
        var keptSize = (str.Length / 4) + 1;

        var maskedSize = str.Length - (2 * keptSize);

        // Without length preservation the ends are capped at 5 and the mask at 3, so 40 characters
        // become 5 + 3 + 5.
        if (!preserveLength)
        {
            keptSize = Math.Min(keptSize, 5);
            maskedSize = Math.Min(maskedSize, 3);
        }

        var prefix = str[..keptSize];
        var center = new string('*', maskedSize);
        var postfix = str[^keptSize..];

        return prefix + center + postfix;
    }
}
