/*
 * Two-byte major.minor credential version, with conversion to and from bytes, deconstruction and
 * value equality. FromBytes reads the first two bytes and ignores the rest, and shorter input
 * throws.
 */
using System;
using System.Collections.Generic;

namespace Alrimex.Rfid.Common.Picard;

public class CredentialVersion
{
    public const int VersionSize = 2;

    public CredentialVersion(byte major, byte minor)
    {
        Major = major;
        Minor = minor;
    }

    public byte Major { get; set; }

    public byte Minor { get; set; }

    public static CredentialVersion FromBytes(byte[] data)
    {
        if (data.Length < VersionSize)
        {
            throw new ArgumentOutOfRangeException(nameof(data));
        }

        return new CredentialVersion(data[0], data[1]);
    }

    /// <summary>
    /// Widens both parts to int, so (var major, var minor) = version gives ints.
    /// </summary>
    public void Deconstruct(out int major, out int minor)
    {
        major = Major;
        minor = Minor;
    }

    /// <summary>
    /// Compares against raw bytes without building a second version object.
    /// </summary>
    public bool Equals(byte major, byte minor) => Major == major && Minor == minor;

    public override string ToString() => $"{Major}.{Minor}";

    /// <summary>
    /// Lazy iterator: Major and Minor are read only when it is enumerated, so later changes to them
    /// show up.
    /// </summary>
    public IEnumerable<byte> ToBytes()
    {
        yield return Major;
        yield return Minor;
    }

    public byte[] ToBytesArray() => [Major, Minor];

    protected bool Equals(CredentialVersion other) => Major == other.Major && Minor == other.Minor;

    public override bool Equals(object? obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (this == obj)
        {
            return true;
        }

        return obj.GetType() == GetType() && Equals((CredentialVersion)obj);
    }

    /// <summary>
    /// Major and Minor are settable, so changing them changes this hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Major, Minor);
}
