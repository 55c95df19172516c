/*
 * Serializes byte arrays in JSON as hex strings. Reading accepts only upper-case hex, and a JSON
 * null gives a null array. Writing emits upper-case hex with no separators.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Alrimex.Rfid.Common.Helpers;

public class JsonHexBytesConverter : JsonConverter<byte[]>
{
    public override byte[]? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var str = reader.GetString();

        if (str == null)
        {
            return null;
        }

        // Odd-length strings pass this pattern and then throw a plain Exception in
        // FastAsciiToBytes.
        if (!Regex.IsMatch(str, "^[A-F0-9]+$"))
        {
            throw new JsonException("Invalid hexadecimal value");
        }

        return HexConvertor.FastAsciiToBytes(str);
    }

    public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToHexString(""));
    }
}
