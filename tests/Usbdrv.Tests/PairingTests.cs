/*
 * Drives a BLED112Device from the phone's side by calling its BGAPI event handlers and reading the
 * attributes it writes. A frame is a command byte, a zero byte, a 16-bit little-endian length, the
 * TLVs and a CRC16. The tests walk the pairing exchange in its required order: info (0x01), public
 * key (0x04) and start secure (0x02) with an RSA-encrypted AES key, then credentials (0x05) under
 * AES-CBC. Once Secure has run, every later Send on that Phone is encrypted. Other tests cover
 * refused values, bad frames, disconnects and the firmware version check.
 */
using System.Security.Cryptography;
using System.Text;
using BgApiDriver;

namespace Usbdrv.Tests;

/// <summary>
/// The dongle as the phone sees it: the test raises the driver's events and reads the replies that
/// the device writes into its HTOM attributes.
/// </summary>
public class Phone : BLED112Device
{
    /// <summary>
    /// Request chunks go into handles 15, 17, 19 and so on, replies are read from 23, 25, 27 and
    /// 29, and a non-empty 33 means a reply is ready.
    /// </summary>
    private const int MtohCmd = 15, HtomCmd = 23, HtomInd = 33;

    /// <summary>
    /// These stay null until Secure is called. After that, the same transforms serve every Send, so
    /// the CBC chain carries over from one message to the next.
    /// </summary>
    private ICryptoTransform? encryptor, decryptor;

    public Phone() : base("BLED112", "COM9")
    {
    }

    /// <summary>
    /// Connection 1 matches the connection used in the value events that Send raises.
    /// </summary>
    public void Connect() => ble_evt_connection_status(new BgApi.ble_msg_connection_status_evt_t { connection = 1, flags = 5 });

    public void Disconnected() => ble_evt_connection_disconnected(new BgApi.ble_msg_connection_disconnected_evt_t { connection = 1 });

    /// <summary>
    /// The two-byte TLV header is big-endian, with the type in the top 6 bits and the length in the
    /// low 10. Type 8 with 4 bytes gives 0x20 0x04. Lengths over 1023 would spill into the type
    /// bits.
    /// </summary>
    public static byte[] Tlv(int type, byte[] value) =>
        [(byte)((type << 2) | (value.Length >> 8)), (byte)value.Length, .. value];

    public static byte[] Frame(byte command, params byte[][] tlvs)
    {
        byte[] data = tlvs.SelectMany(t => t).ToArray();
        // Unlike in the TLVs, the frame length is little-endian. Frame(0x01) with no TLVs gives 01
        // 00 00 00 followed by the CRC.
        byte[] header = [command, 0, (byte)data.Length, (byte)(data.Length >> 8), .. data];
        // The CRC covers the header and the data and is appended in machine byte order, which is
        // how Parse reads it back with BitConverter.
        return [.. header, .. BitConverter.GetBytes(new CRC16().Calc(header))];
    }

    /// <summary>
    /// Uses the session that StartSecureRsp set up from the client's AES key and the server random.
    /// </summary>
    public void Secure(byte[] clientKey, byte[] serverRandom)
    {
        // Each key is the first 16 bytes of SHA-1 over the client key, the server random and a
        // label. The two labels give each direction its own key.
        byte[] Key(string label) => SHA1.HashData([.. clientKey, .. serverRandom, .. Encoding.ASCII.GetBytes(label)])[..16];
        var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;
        // The IV is all zeros and there is no padding, so Send has to pad to the 16-byte block
        // size itself.
        encryptor = aes.CreateEncryptor(Key("dec-734296137"), new byte[16]);
        decryptor = aes.CreateDecryptor(Key("enc-857580743"), new byte[16]);
    }

    /// <summary>
    /// Writes the request in 32-byte chunks, 128 bytes a characteristic, and returns the TLVs of
    /// the reply by type.
    /// </summary>
    public async Task<Dictionary<int, byte[]>> Send(byte[] frame, int chunkDelay = 0)
    {
        if (encryptor != null)
        {
            // Pads with zeros to a multiple of 16: a 38-byte frame gets 10 bytes and becomes 48.
            // The outer % 16 adds nothing when the length is already a multiple.
            frame = [.. frame, .. new byte[(16 - frame.Length % 16) % 16]];
            var encrypted = new byte[frame.Length];
            encryptor.TransformBlock(frame, 0, frame.Length, encrypted, 0);
            frame = encrypted;
        }

        // Clears the ready flag first, so the wait loop below reacts only to the reply to this
        // request.
        ble_cmd_attributes_write(HtomInd, 0, []);
        for (int i = 0; i < frame.Length; i += 32)
        {
            // Each 128 bytes move to the next characteristic. For example, i = 160 goes to handle
            // 15 + 2 * 1 = 17 at offset 32.
            ble_evt_attributes_value(new BgApi.ble_msg_attributes_value_evt_t
            {
                connection = 1, handle = MtohCmd + 2 * (i / 128), offset = i % 128, value = frame[i..Math.Min(i + 32, frame.Length)]
            });
            // Task.Delay(0) completes at once, so chunks go back to back unless a delay is asked
            // for.
            await Task.Delay(chunkDelay);
        }

        // Polls up to 100 times at 20 ms, about 2 s. If nothing arrives, the read below may be
        // empty, and Parse then returns an empty dictionary.
        for (int i = 0; i < 100 && ble_cmd_attributes_read(HtomInd, 0).value.Length == 0; i++)
        {
            await Task.Delay(20);
        }
        byte[] reply = Enumerable.Range(0, 4).SelectMany(i => ble_cmd_attributes_read(HtomCmd + 2 * i, 0).value).ToArray();
        // An empty reply skips decryption, so a dropped frame reaches Parse as zero bytes.
        if (decryptor != null && reply.Length > 0)
        {
            var decrypted = new byte[reply.Length];
            decryptor.TransformBlock(reply, 0, reply.Length, decrypted, 0);
            reply = decrypted;
        }
        return Parse(reply);
    }

    private static Dictionary<int, byte[]> Parse(byte[] reply)
    {
        var tlvs = new Dictionary<int, byte[]>();
        // Six bytes is the header plus the CRC, so anything shorter counts as no reply.
        if (reply.Length < 6)
        {
            return tlvs;
        }
        int length = reply[2] | reply[3] << 8;
        // Only the first 4 + length bytes are checked, so zero padding after the CRC left by
        // decryption is ignored.
        Assert.Equal(new CRC16().Calc(reply[..(4 + length)]), BitConverter.ToUInt16(reply, 4 + length));
        // Key -1 holds the reply's command byte, which the tests expect to be the request's with
        // 0x80 set: 0x01 → 0x81, 0x10 → 0x90.
        tlvs[-1] = [reply[0]];
        for (int i = 4; i < 4 + length;)
        {
            int header = reply[i] << 8 | reply[i + 1];
            // The type is the top 6 bits and the length the low 10 bits. If a type repeats, the
            // last value wins.
            tlvs[header >> 10] = reply[(i + 2)..(i + 2 + (header & 0x3FF))];
            i += 2 + (header & 0x3FF);
        }
        return tlvs;
    }
}

public class PairingTests
{
    /// <summary>
    /// TLV type numbers, matching the header layout that Tlv and Parse use.
    /// </summary>
    private const int Status = 0x00, Version = 0x02, Location = 0x03, Name = 0x04, Pubkey = 0x05, Keyid = 0x06,
        Random = 0x07, Pin = 0x08, Authid = 0x09, Secret = 0x0A, Algo = 0x0C, Counter = 0x0D;
    /// <summary>
    /// Status byte values the device returns in the Status TLV.
    /// </summary>
    private const byte Ok = 0, InvalidMsgType = 2, InvalidAlgo = 6, InvalidKeyId = 7, InvalidSecret = 8, InvalidPinStatus = 10;

    /// <summary>
    /// Shared by every test. The device is expected to compare the integer Pin 1234 with the ASCII
    /// digits "1234" the phone sends.
    /// </summary>
    private static readonly CredentialsStorage Storage = new()
    {
        Pin = 1234, Location = "Front door", KeyId = [1, 2, 3], PubKey = [4, 5, 6], AuthId = [7, 8, 9],
    };

    /// <summary>
    /// Starts pairing with Storage, asserts that advertising starts and connects, which leaves the
    /// device ready for the first frame.
    /// </summary>
    private static Phone Paired()
    {
        var phone = new Phone();
        phone.StartPairing(Storage);
        Assert.True(phone.StartAdvertising());
        phone.Connect();
        return phone;
    }

    private static byte[] SecretFor(byte[] publicKey, byte[] aesKey, bool goodChecksum = true)
    {
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(publicKey, out _);
        // The checksum is the first 16 bytes of SHA-1 over the AES key and a fixed label, and it
        // is encrypted along with the key.
        byte[] checksum = SHA1.HashData([.. aesKey, .. Encoding.ASCII.GetBytes("<checksum-salt>")])[..16];
        if (!goodChecksum)
        {
            // Flipping one bit is enough for the device to answer InvalidSecret.
            checksum[0] ^= 1;
        }
        return rsa.Encrypt([.. aesKey, .. checksum], RSAEncryptionPadding.Pkcs1);
    }

    /// <summary>
    /// Algo defaults to 1. The refusal test sends 0 and gets InvalidAlgo back.
    /// </summary>
    private static byte[] StartSecure(byte[] keyId, byte[] secret, byte algo = 1) =>
        Phone.Frame(0x02, Phone.Tlv(Algo, [algo]), Phone.Tlv(Keyid, keyId), Phone.Tlv(Secret, secret));

    [Fact]
    public async Task PairingExchangeHandsOverTheCredentials()
    {
        var phone = Paired();
        var events = new List<BLED112Device.BledAction>();
        phone.EventOccured += events.Add;

        var info = await phone.Send(Phone.Frame(0x01));
        // 0x81 is the info request 0x01 with the high bit set.
        Assert.Equal(0x81, info[-1][0]);
        Assert.Equal([Ok], info[Status]);
        Assert.Equal(2, info[Counter].Length);
        Assert.Equal("Front door", Encoding.UTF8.GetString(info[Location]));
        Assert.StartsWith("BRILEVIO", Encoding.UTF8.GetString(info[Name]));
        Assert.Equal("1.0", Encoding.UTF8.GetString(info[Version]));
        byte[] keyId = info[Keyid];

        var pub = await phone.Send(Phone.Frame(0x04, Phone.Tlv(Keyid, keyId)));
        Assert.Equal([Ok], pub[Status]);
        // The key id is the last 8 bytes of the SHA-1 hash of the public key bytes.
        Assert.Equal(keyId, SHA1.HashData(pub[Pubkey])[^8..]);

        byte[] aesKey = RandomNumberGenerator.GetBytes(16);
        // Chunks of this frame go out 30 ms apart instead of back to back.
        var secure = await phone.Send(StartSecure(keyId, SecretFor(pub[Pubkey], aesKey)), chunkDelay: 30);
        Assert.Equal([Ok], secure[Status]);
        // The device's random comes from the plaintext reply. From here on, every frame is
        // encrypted.
        phone.Secure(aesKey, secure[Random]);

        var credentials = await phone.Send(Phone.Frame(0x05, Phone.Tlv(Pin, Encoding.ASCII.GetBytes("1234"))));
        Assert.Equal(0x85, credentials[-1][0]);
        Assert.Equal([Ok], credentials[Status]);
        Assert.Equal("Front door", Encoding.UTF8.GetString(credentials[Location]));
        Assert.Equal(Storage.KeyId, credentials[Keyid]);
        Assert.Equal(Storage.PubKey, credentials[Pubkey]);
        Assert.Equal(Storage.AuthId, credentials[Authid]);
        // A successful handover raises exactly one event, Close.
        Assert.Equal([BLED112Device.BledAction.Close], events);
    }

    [Fact]
    public async Task WrongKeyIdAlgoSecretOrPinAreRefused()
    {
        var phone = Paired();
        var events = new List<BLED112Device.BledAction>();
        phone.EventOccured += events.Add;
        byte[] keyId = (await phone.Send(Phone.Frame(0x01)))[Keyid];
        byte[] publicKey = (await phone.Send(Phone.Frame(0x04, Phone.Tlv(Keyid, keyId))))[Pubkey];

        // All refusals come before the good start-secure, so their replies are still plaintext. No
        // session exists until Secure is called at 319.
        Assert.Equal(new[] { InvalidKeyId }, (await phone.Send(Phone.Frame(0x04, Phone.Tlv(Keyid, new byte[8]))))[Status]);
        byte[] aesKey = RandomNumberGenerator.GetBytes(16);
        Assert.Equal(new[] { InvalidAlgo }, (await phone.Send(StartSecure(keyId, SecretFor(publicKey, aesKey), algo: 0)))[Status]);
        Assert.Equal(new[] { InvalidKeyId }, (await phone.Send(StartSecure(new byte[8], SecretFor(publicKey, aesKey))))[Status]);
        Assert.Equal(new[] { InvalidSecret }, (await phone.Send(StartSecure(keyId, SecretFor(publicKey, aesKey, goodChecksum: false))))[Status]);

        var secure = await phone.Send(StartSecure(keyId, SecretFor(publicKey, aesKey)));
        phone.Secure(aesKey, secure[Random]);
        // A wrong PIN returns status 10 without the AuthId and raises a single PinError.
        var refused = await phone.Send(Phone.Frame(0x05, Phone.Tlv(Pin, Encoding.ASCII.GetBytes("9999"))));
        Assert.Equal([InvalidPinStatus], refused[Status]);
        Assert.False(refused.ContainsKey(Authid));
        Assert.Equal([BLED112Device.BledAction.PinError], events);
    }

    [Fact]
    public async Task BadFramesAreAnsweredOrDropped()
    {
        var phone = Paired();
        var events = new List<BLED112Device.BledAction>();
        phone.EventOccured += events.Add;

        var unknown = await phone.Send(Phone.Frame(0x10));
        Assert.Equal(0x90, unknown[-1][0]);
        Assert.Equal([InvalidMsgType], unknown[Status]);
        // An extra TLV that the info request does not use is accepted with status Ok.
        var info = await phone.Send(Phone.Frame(0x01, Phone.Tlv(Version, [1])));
        Assert.Equal([Ok], info[Status]);

        byte[] badCrc = Phone.Frame(0x01);
        // Corrupts the CRC. The device sends no reply, Send times out with an empty result, and
        // one Error event is raised.
        badCrc[^1] ^= 0xFF;
        await phone.Send(badCrc);
        Assert.Equal([BLED112Device.BledAction.Error], events);
    }

    [Fact]
    public async Task ADisconnectWhilePairingAdvertisesAgain()
    {
        var phone = Paired();
        phone.Disconnected();
        // The device is still active 1.5 s after the disconnect, because pairing was running. Only
        // CancelPairing ends it.
        await Task.Delay(1500);
        Assert.True(phone.IsActive);
        phone.CancelPairing();
        Assert.False(phone.IsActive);

        // Without StartPairing, a disconnect leaves the device inactive.
        var other = new Phone();
        Assert.True(other.StartAdvertising());
        other.Connect();
        other.Disconnected();
        Assert.False(other.IsActive);
    }

    [Fact]
    public void FirmwareIsUpToDateWhenTheVersionAttributeMatches()
    {
        foreach (var (version, upToDate) in new[] { (BLED112Device.FirmwareVersion, true), ("0", false) })
        {
            var reader = new BluetoothReader();
            reader.InitDevice(new Alrimex.Rfid.Twn4.Utils.UsbUtils.Device { Name = "BLED112", Port = "COM9" });
            reader.Device.Open();
            // Stores the version string in attribute 12, the value that CheckFirmware compares
            // with FirmwareVersion. "0" must not match.
            reader.Device.ble_cmd_attributes_write(12, 0, Encoding.ASCII.GetBytes(version));
            reader.CheckFirmware();
            Assert.Equal(upToDate, reader.HasUpToDateFirmware);
        }
    }
}
