/*
 * Encodes and parses an 18-byte credential: a type byte, a length in bits, and up to 16 data bytes
 * right-aligned in a 16-byte field. Two version bytes can optionally precede it. ToByteArray
 * writes this layout, and TryParse reads back only the unversioned form. TryParse rejects a wrong
 * size, an undefined type or a length above 128 bits. Equality and hashing compare the version,
 * the type and the data contents.
 */
using System;
using System.Linq;

namespace Alrimex.Rfid.Common.Picard;

public class Credential
{
    private const int CredentialTypePosition = 0;

    private const int CredentialLengthPosition = 1;

    private const int CredentialDataStartPosition = 2;

    /// <summary>
    /// Width of the data field; shorter data is preceded by zero bytes.
    /// </summary>
    private const byte DataSize = 16;

    public static readonly CredentialVersion SupportedCredentialVersion = new(1, 0);

    /// <summary>
    /// Type byte plus length byte plus the 16-byte data field.
    /// </summary>
    public const byte Size = 18;

    public const byte EncryptedSize = 96 + 8;

    public CredentialVersion? Version { get; set; }

    public CredentialType Type { get; set; }

    public byte[] Data { get; set; }

    public byte[] ToByteArray(bool includeVersion = false)
    {
        if (Data.Length > DataSize)
        {
            throw new InvalidOperationException("Data size cannot be more then 16 bytes");
        }

        var offset = 0;

        // 20 bytes with the version and 18 without. The new array is zeroed, so unused leading
        // data positions stay 0.
        var buffer = new byte[Size + (includeVersion ? CredentialVersion.VersionSize : 0)];

        if (includeVersion)
        {
            // Version has to be set whenever includeVersion is true.
            buffer[offset++] = Version!.Major;
            buffer[offset++] = Version.Minor;
        }

        buffer[offset++] = (byte)Type;
        // The length is stored in bits, so a full 16 bytes gives 128, which still fits in a byte.
        buffer[offset++] = (byte)(Data.Length * 8); // length in bits

        // Right-aligns the data: 4 bytes at offset 2 go to positions 14 to 17 of the 18-byte
        // buffer, or 16 to 19 when the version is included.
        Array.Copy(Data, 0, buffer, offset + (DataSize - Data.Length), Data.Length);

        return buffer;
    }

    /// <summary>
    ///     Parses the specified value into a credential
    /// </summary>
    /// <param name="value">The provided value</param>
    /// <param name="credential">The credential if parsed</param>
    /// <returns>Returns false if parsing failed</returns>
    public static bool TryParse(byte[] value, out Credential? credential)
    {
        credential = null;

        // Handle non version specific credentials for now
        const int offset = CredentialDataStartPosition;

        if (value.Length != Size)
        {
            return false;
        }

        // The type byte has to name a defined CredentialType member.
        if (!Enum.IsDefined(typeof(CredentialType), (int)value[CredentialTypePosition]))
        {
            return false;
        }

        if (value[CredentialLengthPosition] > (DataSize * 8))
        {
            return false;
        }

        // The bit length is rounded down to whole bytes: 36 bits gives 4 bytes, and fewer than 8
        // bits gives an empty array.
        var bytes = new byte[(int)Math.Floor(value[CredentialLengthPosition] / 8d)];
        if (bytes.Length != 0)
        {
            // Takes the rightmost bytes of the data field to match ToByteArray's alignment, e.g. 4
            // bytes come from positions 14 to 17.
            Array.Copy(value, offset + (DataSize - bytes.Length), bytes, 0, bytes.Length);
        }

        credential = new Credential
        {
            Version = null,
            Type = (CredentialType)value[CredentialTypePosition],
            Data = bytes
        };

        return true;
    }

    protected bool Equals(Credential other) =>
        Equals(Version, other.Version) && Type == other.Type && Data.SequenceEqual(other.Data);

    public override bool Equals(object? obj)
    {
        if (obj == null)
        {
            return false;
        }

        // Reference check, a shortcut before the field comparison.
        if (this == obj)
        {
            return true;
        }

        // The runtime types have to match, so a Credential never equals an EncryptedCredential
        // with the same fields.
        return obj.GetType() == GetType() && Equals((Credential)obj);
    }

    /// <summary>
    /// Data is hashed by its contents, as Equals compares them.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Version, (int)Type, Convert.ToHexString(Data));
}
