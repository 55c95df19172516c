/*
 * Unit tests for the encryption library: exporting and loading installation key files, the
 * key-file container's password flag and version checks, symmetric key diversification, per-card
 * PICC keys, encrypting, signing and decoding a card's credential file, and the key derivations.
 * CredentialFile builds a credential file's content the way a card holds it. The decoding tests
 * use it to check the good path and each binding: to UID, file number, signer and version.
 */
using System.Security.Cryptography;
using System.Text;
using Alrimex.Rfid.Common;
using Alrimex.Rfid.Common.Helpers;
using Alrimex.Rfid.Common.Picard;
using Alrimex.Rfid.Encryption;
using Alrimex.Rfid.Encryption.Algorithms;

namespace Alrimex.Tests;

public class EncryptionTests
{
    /// <summary>
    /// Builds a fresh set on each call, the same way each time, so hashes of separately built sets
    /// can be compared.
    /// </summary>
    private static SecureCardsReadKeys ReadKeys() =>
        new("site", new byte[16], new byte[16], [0x12, 0x34, 0x56], new byte[16], new byte[64]);

    [Fact]
    public async Task KeyFileExportsAndLoadsByPathStreamAndBytes()
    {
        // Keys are written to a temporary file under a password and read back three ways.
        // Comparing ComputeHash results checks every key without comparing fields one by one.
        var path = Path.GetTempFileName();
        await InstallationKeysExport.ExportInstallationKeys(ReadKeys(), path, "secret");
        var hash = ReadKeys().ComputeHash();

        Assert.Equal(hash, (await InstallationKeysExport.LoadInstallationKeys(path, "secret")).ComputeHash());
        await using (var stream = File.OpenRead(path))
        {
            Assert.Equal(hash, (await InstallationKeysExport.LoadInstallationKeys(stream, "secret")).ComputeHash());
        }
        Assert.Equal(hash, InstallationKeysExport.LoadInstallationKeys(File.ReadAllBytes(path), "secret").ComputeHash());
        // A wrong password throws DecryptException rather than returning other keys.
        Assert.Throws<DecryptException>(() => InstallationKeysExport.LoadInstallationKeys(File.ReadAllBytes(path), "wrong"));
    }

    [Fact]
    public void KeyFileRefusesBadJsonOrAMissingKey()
    {
        // These loads take bytes and no password. Malformed JSON, JSON without a Picard part, and
        // a Picard part with only an AID all throw InvalidSecureCardInstallationData.
        Assert.Throws<InvalidSecureCardInstallationData>(() =>
            InstallationKeysExport.LoadInstallationKeys(Encoding.UTF8.GetBytes("{nope")));
        Assert.Throws<InvalidSecureCardInstallationData>(() =>
            InstallationKeysExport.LoadInstallationKeys(Encoding.UTF8.GetBytes("{\"description\":\"x\"}")));
        var missingKey = "{\"description\":\"x\",\"picard\":{\"aid\":\"123456\"}}";
        Assert.Throws<InvalidSecureCardInstallationData>(() =>
            InstallationKeysExport.LoadInstallationKeys(Encoding.UTF8.GetBytes(missingKey)));
    }

    [Fact]
    public void KeyFileEncryptorKeepsItsFlagsAndChecksThePassword()
    {
        // An empty password still encrypts but leaves the password flag clear.
        var kdf = new Pbkdf2KeyDerivation();
        var withPassword = new KeyFileEncryptor("pw", kdf).Encrypt([1, 2, 3]);
        var withoutPassword = new KeyFileEncryptor("", kdf).Encrypt([1, 2, 3]);

        // This reader is made without a password and gets one from Decrypt. After that,
        // IsPasswordUsed is set and CheckPassword compares against the password given.
        var reader = new KeyFileEncryptor(kdf);
        Assert.True(reader.IsValidInput(withPassword));
        Assert.True(reader.IsPasswordFlagSet(withPassword));
        Assert.False(reader.IsPasswordFlagSet(withoutPassword));
        Assert.Equal(new byte[] { 1, 2, 3 }, reader.Decrypt(withPassword, "pw"));
        Assert.True(reader.IsPasswordUsed);
        Assert.True(reader.CheckPassword("pw"));
        Assert.False(reader.CheckPassword("other"));

        // Ten zero bytes are not a valid container. Changing the third byte to 9 is reported as an
        // unsupported version.
        Assert.False(reader.IsValidInput(new byte[10]));
        Assert.Throws<ArgumentException>(() => reader.Decrypt(new byte[10], "pw"));
        var otherVersion = (byte[])withPassword.Clone();
        otherVersion[2] = 9;
        Assert.Throws<UnsupportedVersion>(() => reader.Decrypt(otherVersion, "pw"));
    }

    [Fact]
    public void DiversificationMeetsTheAn10922Vector()
    {
        // A 16-byte key, a 7-byte UID, a 3-byte value and a 7-byte value give a fixed 16-byte
        // result that must match exactly.
        var key = SymmetricKeyDiversifier.Diversification(Convert.FromHexString("00112233445566778899AABBCCDDEEFF"),
            Convert.FromHexString("04782E21801D80"), Convert.FromHexString("3042F5"), Convert.FromHexString("4E585020416275"));
        Assert.Equal("A8DD63A3B89D54B37CA802473FDA9175", key.ToHexString());
        // This combination, an 8-byte key with a numeric third argument, is refused as out of
        // range.
        Assert.Throws<ArgumentOutOfRangeException>(() => SymmetricKeyDiversifier.Diversification(new byte[8], new byte[7], 1u));
    }

    [Fact]
    public void PiccKeysAreDiversifiedPerCard()
    {
        // The authentication and read keys are filled with different bytes, so a pass-through or a
        // mix-up shows in the comparisons.
        var installation = new InstallationKeys
        {
            PiccKey = new byte[16], AppAuthenticationKey = Enumerable.Repeat((byte)2, 16).ToArray(),
            AppReadKey = Enumerable.Repeat((byte)1, 16).ToArray(), AppMasterKey = new byte[16],
        };
        byte[] uid = [4, 1, 2, 3, 4, 5, 6], otherUid = [4, 1, 2, 3, 4, 5, 7];
        // Changing only the UID's last byte changes the read key, while the authentication key is
        // returned as given.
        var keys = PiccKeyGenerator.Generate(installation, uid, 0x123456);

        Assert.Equal(installation.AppAuthenticationKey, keys.AppAuthKey);
        Assert.Equal(keys.DiversifiedAppReadKey, PiccKeyGenerator.GenerateReadKey(installation, uid, 0x123456));
        Assert.NotEqual(keys.DiversifiedAppReadKey, PiccKeyGenerator.GenerateReadKey(installation, otherUid, 0x123456));
        Assert.NotEqual(keys.DiversifiedAppReadKey, keys.DiversifiedAppMasterKey);
        // The installation's authentication key carries key number 2.
        Assert.Equal(2, installation.GetAppAuthenticationKey().Number);
    }

    /// <summary>
    /// Key bytes 00 to 0F. The UID is the same seven bytes used in the diversification test.
    /// </summary>
    private static readonly byte[] EncryptionKey = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
    private static readonly byte[] Uid = [4, 0x78, 0x2E, 0x21, 0x80, 0x1D, 0x80];

    /// <summary>The 104-byte content of a secure card's credential file.</summary>
    private static byte[] CredentialFile(SignatureKeyPair signer, byte[] uid, byte[] version, byte fileId = 3)
    {
        // The credential is serialised and then signed over its data bound to the UID and version.
        // Data and signature are then encrypted under the key, UID, file number, nonce and
        // version. The file is the two version bytes, the four nonce bytes and the ciphertext.
        var data = new Credential { Type = CredentialType.Binary, Data = [0xCA, 0xFE, 0x01] }.ToByteArray();
        var signature = CredentialSigner.Sign(signer.PrivateKey,
            CredentialDecoder.GetDataForSignature(data, uid, CredentialVersion.FromBytes(version)).ToArray());
        byte[] nonce = [1, 2, 3, 4];
        var encrypted = CredentialEncryptor.Encrypt(EncryptionKey, data.Concat(signature).ToArray(), uid, fileId, nonce, version);
        return version.Concat(nonce).Concat(encrypted).ToArray();
    }

    [Fact]
    public void SignedCredentialDecodes()
    {
        var signer = CredentialSigner.GenerateKeyPair([7]);
        var content = CredentialFile(signer, Uid, [1, 0]);
        Assert.Equal(Credential.EncryptedSize, content.Length);

        // The decoder returns an EncryptedCredential, whose signature check and version come from
        // the file.
        var credential = (EncryptedCredential)new CredentialDecoder(EncryptionKey, signer.PublicKey).Decode(content, Uid, 3);
        Assert.Equal(CredentialType.Binary, credential.Type);
        Assert.Equal(new byte[] { 0xCA, 0xFE, 0x01 }, credential.Data);
        Assert.True(credential.IsSignatureValid);
        Assert.Equal(new CredentialVersion(1, 0), credential.Version);
    }

    [Fact]
    public void CredentialDecoderRefusesWhatWasNotMadeForThisCard()
    {
        var signer = CredentialSigner.GenerateKeyPair([7]);
        var content = CredentialFile(signer, Uid, [1, 0]);
        var decoder = new CredentialDecoder(EncryptionKey, signer.PublicKey);

        // A file signed by another key still decrypts, and only IsSignatureValid turns false.
        var otherSigner = CredentialFile(CredentialSigner.GenerateKeyPair([8]), Uid, [1, 0]);
        Assert.False(((EncryptedCredential)decoder.Decode(otherSigner, Uid, 3)).IsSignatureValid);

        var tampered = (byte[])content.Clone();
        // Flipping one bit in byte 50 makes decoding throw. That byte lies past the six header
        // bytes, in the ciphertext. A different UID and file number 2 also make it throw.
        tampered[50] ^= 1;
        Assert.ThrowsAny<Exception>(() => decoder.Decode(tampered, Uid, 3));
        Assert.ThrowsAny<Exception>(() => decoder.Decode(content, [4, 0, 0, 0, 0, 0, 0], 3));
        Assert.ThrowsAny<Exception>(() => decoder.Decode(content, Uid, 2));
        // Version 2.0 is refused with InvalidOperationException, even though the file was
        // otherwise made correctly.
        Assert.Throws<InvalidOperationException>(() => decoder.Decode(CredentialFile(signer, Uid, [2, 0]), Uid, 3));
    }

    [Fact]
    public void KeyDerivationsMatchTheirStandards()
    {
        // HKDF from 22 bytes of 0x0B and an empty string gives 32 bytes, whose start must match
        // the expected hex. The AES-key variant gives 16 bytes.
        var okm = HkdfHelper.GenerateIntermediateKey(Enumerable.Repeat((byte)0x0B, 22).ToArray(), "");
        Assert.Equal(32, okm.Length);
        Assert.StartsWith("8DA4E775A563C18F715F802A063C5A31", okm.ToHexString());
        Assert.Equal(16, HkdfHelper.GenerateAesKey([1], "a").Length);

        byte[] salt = [1, 2, 3, 4];
        // PBKDF2 here uses SHA-256 with 100000 iterations and a 32-byte output, checked against
        // the .NET implementation.
        Assert.Equal(Rfc2898DeriveBytes.Pbkdf2("pw", salt, 100000, HashAlgorithmName.SHA256, 32),
            new Pbkdf2KeyDerivation().DeriveKey("pw", salt));

        // Scrypt gives 16 bytes, and the reversed salt gives a different key.
        var scrypt = new ScryptKeyDerivation();
        var first = scrypt.DeriveKey("pw", salt);
        Assert.Equal(16, first.Length);
        Assert.NotEqual(first, scrypt.DeriveKey("pw", [4, 3, 2, 1]));
    }
}
