/*
 * Newtonsoft.Json converter that maps byte arrays to and from hexadecimal JSON strings through
 * HexConvertor.
 */
using System;
using Newtonsoft.Json;
using Alrimex.Rfid.Common.Helpers;

namespace Usbdrv.Utils;

public class NewtonsoftHexBytesConverter : JsonConverter<byte[]>
{
    /// <summary>
    /// Any token whose value is not a string, JSON null and numbers included, yields null; a string
    /// HexConvertor cannot parse throws JsonException.
    /// </summary>
    public override byte[] ReadJson(JsonReader reader, Type objectType, byte[] existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var value = reader.Value as string;

        if (value == null) return null;

        if (HexConvertor.TryParse(value, out var bytes))
        {
            return bytes;
        }

        throw new JsonException("Invalid hexadecimal value");
    }

    /// <summary>
    /// A null array is written as JSON null, so it reads back as null.
    /// </summary>
    public override void WriteJson(JsonWriter writer, byte[] value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
        }
        else
        {
            writer.WriteValue(HexConvertor.BytesToHex(value));
        }
    }
}
