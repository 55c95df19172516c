/*
 * Named set of read keys with attribute validation, length checks and a content hash. Validate
 * yields one result for each field that is missing or has the wrong length. ComputeHash runs the
 * object through SimpleObjectHasher and renders the digest as upper-case hex.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Alrimex.Rfid.Common.Helpers;

namespace Alrimex.Rfid.Common.Picard;

public class SecureCardsReadKeys : IValidatableObject
{
    /// <summary>
    /// Leaves Description and Picard null until their setters fill them.
    /// </summary>
    public SecureCardsReadKeys()
    {
    }

    public SecureCardsReadKeys(string description, byte[] readKey, byte[] authKey, byte[] aid, byte[] decipherKey,
        byte[] verificationKey)
    {
        Description = description;
        Picard = new PicardReadKeys
        {
            ReadKey = readKey,
            AuthKey = authKey,
            Aid = aid,
            DecipherKey = decipherKey,
            VerificationKey = verificationKey
        };
    }

    [Required]
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [Required]
    [JsonPropertyName("picard")]
    public PicardReadKeys? Picard { get; set; }

    /// <summary>
    /// The hash input is description, then picard with aid, authKey, decipherKey, readKey and
    /// verificationKey, in CLR property-name order. Renaming a JSON name therefore changes the
    /// hash.
    /// </summary>
    public string ComputeHash() =>
        HexConvertor.BytesToHex(SimpleObjectHasher.ComputeHash(this));

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // A null Picard or null field makes the left side null, and null != 3 is true, so missing
        // values are reported as invalid too.
        if (Picard?.Aid?.Length != 3)
        {
            yield return new ValidationResult("Invalid aid");
        }

        if (Picard?.ReadKey?.Length != 16)
        {
            yield return new ValidationResult("Invalid readKey");
        }

        if (Picard?.AuthKey?.Length != 16)
        {
            yield return new ValidationResult("Invalid authKey");
        }

        if (Picard?.DecipherKey?.Length != 16)
        {
            yield return new ValidationResult("Invalid decipherKey");
        }

        // 64 bytes is the length that SignatureKeyPair.ParseRawPublicKey accepts.
        if (Picard?.VerificationKey?.Length != 64)
        {
            yield return new ValidationResult("Invalid verificationKey");
        }
    }
}
