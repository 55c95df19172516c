// Stands in for the Elatec TWN4 RFID reader: a DESFire card with applications, keys and data files,
// answering the reader's DESFire functions (group 0F).
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Twn4StandIn;

public class DesfireApplication
{
    public uint Aid { get; set; }

    /// <summary>Key settings byte: bit 2 lets files (or applications) be created without authentication.</summary>
    public byte KeySettings { get; set; } = 0x0F;

    /// <summary>0 DES, 1 3K3DES, 2 AES, for every key of the application.</summary>
    public byte KeyType { get; set; }

    [JsonConverter(typeof(HexListConverter))]
    public List<byte[]> Keys { get; set; } = [];

    public List<DesfireFile> Files { get; set; } = [];
}

public class DesfireFile
{
    public byte Number { get; set; }
    public byte Communication { get; set; }

    /// <summary>Four nibbles: read, write, read-write and change key; E free, F denied.</summary>
    public string AccessRights { get; set; } = "EEEE";

    [JsonConverter(typeof(HexConverter))]
    public byte[] Data { get; set; } = [];

    public bool Allows(int nibble, int? key)
    {
        int condition = Convert.ToInt32(AccessRights.Substring(nibble, 1), 16);
        return condition == 0xE || (key != null && condition == key);
    }
}

public class HexListConverter : JsonConverter<List<byte[]>>
{
    public override List<byte[]> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        (JsonSerializer.Deserialize<List<string>>(ref reader, options) ?? []).Select(Convert.FromHexString).ToList();

    public override void Write(Utf8JsonWriter writer, List<byte[]> value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value.Select(Convert.ToHexString).ToList(), options);
}

public class DesfireCard
{
    private const int Capacity = 8192;

    public byte HardwareMajor { get; set; } = 0x12;
    public byte HardwareMinor { get; set; }
    public bool RandomId { get; set; }

    [JsonConverter(typeof(HexConverter))]
    public byte[] Uid { get; set; } = new byte[7];

    /// <summary>The card level, application 0, with the PICC master key.</summary>
    public DesfireApplication Picc { get; set; } = new() { Keys = [new byte[16]] };

    public List<DesfireApplication> Applications { get; set; } = [];

    private DesfireApplication? selected;
    private int? authenticated;

    private DesfireApplication Selected => selected ?? Picc;
    private bool MasterAuthenticated => authenticated == 0;

    /// <summary>
    /// Called when the card enters the field: the card level is selected and nothing is
    /// authenticated.
    /// </summary>
    public void Reset()
    {
        selected = null;
        authenticated = null;
    }

    /// <summary>
    /// Answers a DESFire frame (after 0F, the function byte and the crypto environment) with 01 and
    /// its data, or 00 when the card refuses.
    /// </summary>
    public byte[]? Answer(byte function, Reader p)
    {
        switch (function)
        {
            // Lists applications with no selection or authentication check. A real DESFire card
            // answers only at card level and, unless bit 1 of the card key settings is set, only
            // after master key authentication.
            case 0x00: // application ids
                return Done([(byte)Applications.Count, .. Applications.SelectMany(a => UInt32(a.Aid))]);
            case 0x01: // create application
            {
                uint aid = p.UInt32();
                byte settings = p.Byte();
                int keys = (int)p.UInt32();
                byte type = (byte)p.UInt32();
                // The number of applications and keys is not limited here; a real DESFire card
                // holds at most 28 applications with 1 to 14 keys each.
                if (selected != null || !(MasterAuthenticated || Free(Picc)) || Find(aid) != null)
                {
                    return Refused;
                }
                Applications.Add(new DesfireApplication
                {
                    Aid = aid, KeySettings = settings, KeyType = type,
                    Keys = Enumerable.Range(0, keys).Select(_ => new byte[KeyLength(type)]).ToList()
                });
                return Done();
            }
            case 0x02: // delete application
            {
                var app = Find(p.UInt32());
                if (app == null || selected != null || !(MasterAuthenticated || Free(Picc)))
                {
                    return Refused;
                }
                Applications.Remove(app);
                return Done();
            }
            case 0x03: // select application
            {
                uint aid = p.UInt32();
                var app = aid == 0 ? Picc : Find(aid);
                if (app == null)
                {
                    return Refused;
                }
                selected = aid == 0 ? null : app;
                authenticated = null;
                return Done();
            }
            case 0x04: // authenticate
            {
                int number = p.Byte();
                byte[] key = p.Array();
                byte type = p.Byte();
                authenticated = number < Selected.Keys.Count && type == Selected.KeyType && key.SequenceEqual(Selected.Keys[number])
                    ? number : null;
                return authenticated == null ? Refused : Done();
            }
            case 0x05: // key settings
                return Done([Selected.KeySettings, .. UInt32((uint)Selected.Keys.Count), .. UInt32(Selected.KeyType)]);
            case 0x06: // file ids
                return selected == null ? Refused : Done([(byte)selected.Files.Count, .. selected.Files.Select(f => f.Number)]);
            case 0x08: // read data
            {
                var file = File(p.Byte());
                int offset = p.UInt16();
                int length = p.Byte();
                if (file == null || !(file.Allows(0, authenticated) || file.Allows(2, authenticated)) || offset > file.Data.Length)
                {
                    return Refused;
                }
                length = length == 0 ? file.Data.Length - offset : length;
                if (offset + length > file.Data.Length)
                {
                    return Refused;
                }
                return Done([(byte)length, .. file.Data.Skip(offset).Take(length)]);
            }
            case 0x09: // write data
            {
                var file = File(p.Byte());
                int offset = p.UInt16();
                byte[] data = p.Array();
                if (file == null || !(file.Allows(1, authenticated) || file.Allows(2, authenticated)) || offset + data.Length > file.Data.Length)
                {
                    return Refused;
                }
                data.CopyTo(file.Data, offset);
                return Done();
            }
            case 0x0E: // free memory
                // Only data file sizes are subtracted here. A real DESFire card allocates files in
                // 32-byte blocks and also uses memory for applications and their keys.
                return Done(UInt32((uint)(Capacity - Applications.Sum(a => a.Files.Sum(f => f.Data.Length)))));
            case 0x0F: // format
                if (selected != null || !MasterAuthenticated)
                {
                    return Refused;
                }
                Applications.Clear();
                return Done();
            case 0x10: // create data file
            {
                byte number = p.Byte();
                p.Byte(); // file type: standard data file
                byte communication = p.Byte();
                ushort rights = p.UInt16();
                uint size = p.UInt32();
                if (selected == null || !(MasterAuthenticated || Free(selected)) || File(number) != null)
                {
                    return Refused;
                }
                selected.Files.Add(new DesfireFile
                {
                    Number = number, Communication = communication, AccessRights = rights.ToString("X4"), Data = new byte[size]
                });
                return Done();
            }
            case 0x12: // version: 33 bytes, hardware type at 1, version at 3 and 4, UID at 20
            {
                var version = new byte[33];
                version[0] = 0x04;
                version[1] = 0x01;
                version[3] = HardwareMajor;
                version[4] = HardwareMinor;
                if (!RandomId)
                {
                    Uid.CopyTo(version, 20);
                }
                return Done(version);
            }
            case 0x16: // card UID, only after an authentication
                return authenticated == null ? Refused : Done([(byte)Uid.Length, .. Uid]);
            case 0x18: // change key settings
                // Bit 3 of the key settings is not checked here; on a real DESFire card, clearing
                // that bit freezes the settings.
                if (!MasterAuthenticated)
                {
                    return Refused;
                }
                Selected.KeySettings = p.Byte();
                return Done();
            case 0x19: // change key
            {
                int number = p.Byte();
                byte[] oldKey = p.Array();
                byte[] newKey = p.Array();
                // Bit 0 of the key settings and the change-key nibble are ignored here, so master
                // key authentication always lets any key be changed. On a real DESFire card they
                // restrict who may change which key.
                if (number >= Selected.Keys.Count || !(MasterAuthenticated || authenticated == number) ||
                    !oldKey.SequenceEqual(Selected.Keys[number]) || newKey.Length != KeyLength(Selected.KeyType))
                {
                    return Refused;
                }
                Selected.Keys[number] = newKey;
                if (authenticated == number)
                {
                    authenticated = null;
                }
                return Done();
            }
            case 0x1C: // enable random ID
                if (selected != null || !MasterAuthenticated)
                {
                    return Refused;
                }
                RandomId = true;
                return Done();
            default:
                return null;
        }
    }

    private static readonly byte[] Refused = [0x00];

    private static byte[] Done(params byte[] data) => [0x01, .. data];

    private static bool Free(DesfireApplication app) => (app.KeySettings & 0x04) != 0;

    private static int KeyLength(byte type) => type == 1 ? 24 : 16;

    private static byte[] UInt32(uint value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        return bytes;
    }

    private DesfireApplication? Find(uint aid) => Applications.FirstOrDefault(a => a.Aid == aid);

    private DesfireFile? File(byte number) => selected?.Files.FirstOrDefault(f => f.Number == number);
}
