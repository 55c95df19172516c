using System;
using System.Linq;

namespace Alrimex.Rfid.Common.Helpers;

public static class LogAnonymizer
{
    public static string Anonymize(this string str) => AnonymizeString(str, true);

    /// <summary>
    /// Strings of 4 characters or fewer, and null, come back unchanged.
    /// </summary>
    public static string AnonymizeString(string str, bool preserveLength = true)
    {
        if (str == null || str.Length <= 4)
        {
            return str;
        }

        // For 12 characters: 4 kept at each end and 4 stars; without preserveLength, at most 5
        // kept at each end and 3 stars.
        var roughSize = (str.Length / 4) + 1;

        var hekSize = str.Length - (2 * roughSize);

        if (!preserveLength)
        {
            roughSize = Math.Min(roughSize, 5);
            hekSize = Math.Min(hekSize, 3);
        }

        var prefix = str[..roughSize];
        var center = new string('*', hekSize);
        var postfix = str[^roughSize..];

        return prefix + center + postfix;
    }
}
