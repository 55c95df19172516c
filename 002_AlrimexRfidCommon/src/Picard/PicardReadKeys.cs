/*
 * Application read keys. Each is serialized as an upper-case hex string under a camelCase JSON
 * name and marked required for validation.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Alrimex.Rfid.Common.Helpers;

namespace Alrimex.Rfid.Common.Picard;

public class PicardReadKeys
{
    /// <summary>
    /// SecureCardsReadKeys.Validate checks the lengths: 3 bytes for aid, 16 for each key, and 64
    /// for verificationKey.
    /// </summary>
    [Required]
    [JsonPropertyName("aid")]
    [JsonConverter(typeof(JsonHexBytesConverter))]
    public byte[]? Aid { get; set; }

    [Required]
    [JsonConverter(typeof(JsonHexBytesConverter))]
    [JsonPropertyName("authKey")]
    public byte[]? AuthKey { get; set; }

    [Required]
    [JsonPropertyName("readKey")]
    [JsonConverter(typeof(JsonHexBytesConverter))]
    public byte[]? ReadKey { get; set; }

    [Required]
    [JsonPropertyName("decipherKey")]
    [JsonConverter(typeof(JsonHexBytesConverter))]
    public byte[]? DecipherKey { get; set; }

    [Required]
    [JsonPropertyName("verificationKey")]
    [JsonConverter(typeof(JsonHexBytesConverter))]
    public byte[]? VerificationKey { get; set; }
}
