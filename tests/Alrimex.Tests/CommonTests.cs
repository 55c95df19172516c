/*
 * Unit tests that pin the behaviour of the shared RFID library's helpers: hex parsing and JSON hex
 * conversion, the credential byte layout, signature key encodings, read-key validation and
 * hashing, DESFire key and AID rules, log anonymizing and enum descriptions. Each test builds its
 * inputs in place. The read-key tests are the exception: they take a fresh set from ReadKeys, so
 * one test's mutations never reach another.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alrimex.Rfid.Common;
using Alrimex.Rfid.Common.Desfire;
using Alrimex.Rfid.Common.Helpers;
using Alrimex.Rfid.Common.Picard;
using Alrimex.Rfid.Encryption.Algorithms;

namespace Alrimex.Tests;

public class CommonTests
{
    [Fact]
    public void HexValidatesParsesAndFormats()
    {
        Assert.True(HexConvertor.TryParse("0aFf", out var bytes));
        Assert.Equal(new byte[] { 0x0A, 0xFF }, bytes);
        // An odd count of digits, here three, fails and sets the output to null. Non-hex
        // characters fail too, and the empty string does not count as valid.
        Assert.False(HexConvertor.TryParse("0a1", out bytes));
        Assert.Null(bytes);
        Assert.False(HexConvertor.TryParse("zz", out _));
        Assert.False(HexConvertor.IsValid(""));
        Assert.Equal("000A", HexConvertor.BytesToHex([0x00, 0x0A]));
        // A second argument of 10 turns the four-digit 000A into the three-character 00A.
        Assert.Equal("00A", HexConvertor.BytesToHex([0x00, 0x0A], 10));
        Assert.Equal("01-02", new byte[] { 1, 2 }.ToHexString("-"));
    }

    /// <summary>
    /// Wraps a byte array so the converter can be tested as a property attribute.
    /// </summary>
    private class HexHolder
    {
        [JsonConverter(typeof(JsonHexBytesConverter))]
        public byte[]? Value { get; set; }
    }

    [Fact]
    public void JsonHexConverterRoundTripsAndRefusesNonHex()
    {
        var json = JsonSerializer.Serialize(new HexHolder { Value = [0xAB, 0x01] });
        // Output is uppercase hex. Reading lowercase ab01 throws just as reading xyz! does, so
        // only uppercase input round-trips.
        Assert.Equal("{\"Value\":\"AB01\"}", json);
        Assert.Equal(new byte[] { 0xAB, 0x01 }, JsonSerializer.Deserialize<HexHolder>(json)!.Value);
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<HexHolder>("{\"Value\":\"xyz!\"}"));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<HexHolder>("{\"Value\":\"ab01\"}"));
    }

    [Fact]
    public void CredentialRoundTripsWithAndWithoutVersion()
    {
        // The type byte, 1 here, comes first, then 24 for three data bytes (three times eight).
        // The data ends the array, whose length is Credential.Size.
        var credential = new Credential { Type = CredentialType.Uuid, Data = [1, 2, 3], Version = new CredentialVersion(1, 0) };
        var bytes = credential.ToByteArray();
        Assert.Equal(Credential.Size, bytes.Length);
        Assert.Equal(new byte[] { 1, 24 }, bytes[..2]);
        Assert.Equal(new byte[] { 1, 2, 3 }, bytes[^3..]);
        Assert.True(Credential.TryParse(bytes, out var parsed));
        Assert.Equal(CredentialType.Uuid, parsed!.Type);
        Assert.Equal(new byte[] { 1, 2, 3 }, parsed.Data);
        var same = new Credential { Type = CredentialType.Uuid, Data = [1, 2, 3], Version = new CredentialVersion(1, 0) };
        // Two credentials built from the same values count as one in a set, so equality and
        // hashing go by value.
        Assert.Single(new HashSet<Credential> { credential, same });

        // With the version included, its two bytes 1 and 0 come before the type and the second
        // byte.
        var versioned = credential.ToByteArray(includeVersion: true);
        Assert.Equal(new byte[] { 1, 0, 1, 24 }, versioned[..4]);
        // Seventeen data bytes throw on serialising.
        Assert.Throws<InvalidOperationException>(() => new Credential { Data = new byte[17] }.ToByteArray());
    }

    [Fact]
    public void CredentialParseRefusesBadInput()
    {
        // A valid one-byte Binary credential is the base, and each copy breaks one thing: it is
        // cut to 17 bytes, it has the unknown type 7, or it has 129 in the second byte.
        var valid = new Credential { Type = CredentialType.Binary, Data = [9] }.ToByteArray();
        Assert.False(Credential.TryParse(valid[..17], out _));
        var badType = (byte[])valid.Clone();
        badType[0] = 7;
        Assert.False(Credential.TryParse(badType, out _));
        var tooLong = (byte[])valid.Clone();
        tooLong[1] = 129;
        Assert.False(Credential.TryParse(tooLong, out _));
    }

    [Fact]
    public void SignatureKeysRoundTripThroughDerAndRawForms()
    {
        // The key pair survives its binary form: the private scalar D and the public point Q come
        // back equal.
        var pair = CredentialSigner.GenerateKeyPair([1, 2, 3]);
        var copy = SignatureKeyPair.FromBinary(pair.ToBinary());
        Assert.Equal(pair.PrivateKey.D, copy.PrivateKey.D);
        Assert.Equal(pair.PublicKey.Q, copy.PublicKey.Q);

        // The raw public key is 64 bytes and parses back to the same point from bytes or from its
        // hex string.
        var raw = SignatureKeyPair.GetRawPublicKey(pair.PublicKey);
        Assert.Equal(64, raw.Length);
        Assert.Equal(pair.PublicKey.Q, SignatureKeyPair.ParseRawPublicKey(raw).Q);
        Assert.Equal(pair.PublicKey.Q, SignatureKeyPair.ParseRawPublicKey(raw.ToHexString()).Q);
    }

    [Fact]
    public void SignatureKeysRefuseWrongData()
    {
        var pair = CredentialSigner.GenerateKeyPair([1]);
        // An RSA public key in DER form is built with BouncyCastle only to show that the binary
        // reader refuses a key of another algorithm.
        var rsa = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
        rsa.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(), 1024));
        var rsaPublic = Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(rsa.GenerateKeyPair().Public).GetDerEncoded();
        Assert.Throws<InvalidOperationException>(() => SignatureKeyPair.GetPublicKeyFromBinary(rsaPublic));
        // A raw key one byte short, and a hex string of a single byte, are both out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => SignatureKeyPair.ParseRawPublicKey(new byte[63]));
        Assert.Throws<ArgumentOutOfRangeException>(() => SignatureKeyPair.ParseRawPublicKey("00"));
        // The private half of the binary form loads on its own.
        Assert.NotNull(SignatureKeyPair.GetPrivateKeyFromBinary(pair.ToBinary().Private!));
    }

    /// <summary>
    /// Returns a fresh set on each call, so a test may mutate the result without affecting others.
    /// </summary>
    private static SecureCardsReadKeys ReadKeys() =>
        new("site", new byte[16], new byte[16], new byte[3], new byte[16], new byte[64]);

    [Fact]
    public void ReadKeysValidationNamesEachBadKey()
    {
        var keys = ReadKeys();
        // The full set passes attribute validation with every property checked.
        Assert.True(Validator.TryValidateObject(keys, new ValidationContext(keys), null, true));

        // The Picard part is replaced by one holding only a 2-byte AID. Validate then reports
        // every key, one message each, in this fixed order.
        keys.Picard = new PicardReadKeys { Aid = new byte[2] };
        var results = keys.Validate(new ValidationContext(keys)).Select(r => r.ErrorMessage);
        Assert.Equal(["Invalid aid", "Invalid readKey", "Invalid authKey", "Invalid decipherKey", "Invalid verificationKey"], results);
    }

    [Fact]
    public void ReadKeysHashChangesWithAnyKey()
    {
        // The hash is 64 bytes and depends only on the contents, since two separately built sets
        // agree.
        var hash = ReadKeys().ComputeHash();
        Assert.Equal(64, hash.Length);
        Assert.Equal(hash, ReadKeys().ComputeHash());
        var changes = new Action<SecureCardsReadKeys>[]
        {
            k => k.Description = "other",
            k => k.Picard!.Aid![0] = 1,
            k => k.Picard!.ReadKey![0] = 1,
            k => k.Picard!.AuthKey![0] = 1,
            k => k.Picard!.DecipherKey![0] = 1,
            k => k.Picard!.VerificationKey![0] = 1,
        };
        // Each change is applied to a new set, so any difference in the hash comes from that one
        // change alone. The changes cover the description and every Picard key.
        foreach (var change in changes)
        {
            var keys = ReadKeys();
            change(keys);
            Assert.NotEqual(hash, keys.ComputeHash());
        }
    }

    [Fact]
    public void DesfireKeyChecksLengthAndNumberAndComparesByValue()
    {
        // Des3K3 keys are 24 bytes. A 24-byte AES key, an 8-byte DES key and key number 15 are
        // refused.
        Assert.Equal(24, DesfireKey.KeyLength(DesfireKey.KeyTypes.Des3K3));
        Assert.Throws<ArgumentException>(() => new DesfireKey(1, DesfireKey.KeyTypes.Aes, new byte[24]));
        Assert.Throws<ArgumentException>(() => new DesfireKey(1, DesfireKey.KeyTypes.Des, new byte[8]));
        Assert.Throws<ArgumentOutOfRangeException>(() => new DesfireKey(15, DesfireKey.KeyTypes.Aes, new byte[16]));

        // Keys compare and hash by value, and a different key number alone makes them unequal.
        var key = new DesfireKey(2, DesfireKey.KeyTypes.Aes, new byte[16]);
        var same = new DesfireKey(2, DesfireKey.KeyTypes.Aes, new byte[16]);
        Assert.Equal(key, same);
        Assert.Equal(key.GetHashCode(), same.GetHashCode());
        Assert.NotEqual(key, new DesfireKey(1, DesfireKey.KeyTypes.Aes, new byte[16]));
        Assert.NotEqual(DesfireKey.DefaultPiccKey, new DesfireKey(0, DesfireKey.KeyTypes.Aes, new byte[16]));
    }

    [Fact]
    public void DesfireAidConvertsToThreeBigEndianBytes()
    {
        // Only the low three bytes of the AID are kept, highest first: 0xAB123456 gives 12 34 56.
        // Reading back from two bytes is refused.
        Assert.Equal(new byte[] { 0x12, 0x34, 0x56 }, DesfireHelper.AidToBytes(0xAB123456));
        Assert.Equal(0x123456u, DesfireHelper.BytesToAid([0x12, 0x34, 0x56]));
        Assert.Throws<ArgumentOutOfRangeException>(() => DesfireHelper.BytesToAid([1, 2]));
    }

    [Fact]
    public void AnonymizerHidesTheMiddle()
    {
        // Four characters stay as they are. Twelve keep four at each end with four stars between.
        // The 26-letter alphabet passed with false keeps five at each end and shows only three
        // stars, so there the star count is not the hidden length.
        Assert.Equal("abcd", "abcd".Anonymize());
        Assert.Equal("abcd****ijkl", "abcdefghijkl".Anonymize());
        Assert.Equal("abcde***vwxyz", LogAnonymizer.AnonymizeString("abcdefghijklmnopqrstuvwxyz", false));
    }

    [Fact]
    public void EnumHelperGivesDescriptionsOrNames()
    {
        // The description attribute is used where present and the enum name otherwise. The listing
        // gives the three key types' descriptions in this order, and a non-enum type throws.
        Assert.Equal("AES-128 Key", DesfireKey.KeyTypes.Aes.GetDescription());
        Assert.Equal("Uuid", CredentialType.Uuid.GetDescription());
        var all = EnumHelper.GetAllValuesAndDescriptions<DesfireKey.KeyTypes>().Select(e => e.Description);
        Assert.Equal(["Single DES or 2 Key TDEA Key", "Triple DES (3 Key TDEA)", "AES-128 Key"], all);
        Assert.Throws<ArgumentException>(() => EnumHelper.GetAllValuesAndDescriptions(typeof(string)));
    }
}
