// Stands in for the Elatec TWN4 RFID reader: the card on the reader, read from a JSON card file.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Twn4StandIn;

/// <summary>
/// A card as the reader sees it. Byte values are hex strings in the card file.
/// </summary>
public class Card
{
    /// <summary>Raw TWN4 tag type, e.g. 0x49 HID Prox, 0x80 ISO14443A.</summary>
    public int TagType { get; set; }
    public int Bits { get; set; }
    [JsonConverter(typeof(HexConverter))]
    public byte[] Id { get; set; } = [];

    /// <summary>PAC bits of an iCLASS card, if any.</summary>
    public PacBits? Pac { get; set; }

    /// <summary>ASCII reply of a phone to the mobile-key SELECT, if any.</summary>
    public string? MobileKey { get; set; }

    /// <summary>Reply of a CEPAS card to the purse read, if any.</summary>
    [JsonConverter(typeof(HexConverter))]
    public byte[]? Cepas { get; set; }

    public DesfireCard? Desfire { get; set; }

    public static Card Load(string path) =>
        JsonSerializer.Deserialize<Card>(File.ReadAllText(path)) ?? throw new InvalidDataException(path);
}

public class PacBits
{
    public int Bits { get; set; }
    [JsonConverter(typeof(HexConverter))]
    public byte[] Data { get; set; } = [];
}

public class HexConverter : JsonConverter<byte[]>
{
    public override byte[] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        Convert.FromHexString(reader.GetString() ?? "");

    public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options) =>
        writer.WriteStringValue(Convert.ToHexString(value));
}
