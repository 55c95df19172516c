/*
 * Encrypts and decrypts whole key files under a password, using AES-128-GCM with per-file HKDF
 * keys. A file is the preamble, two version bytes, a password flag byte, a 16-byte password salt,
 * a 16-byte encryption salt, then the ciphertext and a 16-byte tag. The injected
 * KeyDerivationAlgorithm stretches the password once into passwordIkm. Each Encrypt draws a fresh
 * encryption salt and derives the key and nonce from both. That state comes from SetPassword or a
 * successful Decrypt, and Encrypt and CheckPassword need one of them first.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Alrimex.Rfid.Encryption.Algorithms
{
    public sealed class KeyFileEncryptor
    {
        /// <summary>
        /// The header holds 2 version bytes, 1 flag byte and two 16-byte salts; with the default
        /// 2-byte preamble it is 37 bytes.
        /// </summary>
        private const int HeaderSizeWithoutPreamble = 35;
        private const int SaltSize = 16;
        private const int KeySize = 16;
        private const int TagSize = 16;
        private const int NonceSize = 12;

        private static readonly byte[] encKeyInfo = Encoding.ASCII.GetBytes("enc_key");
        private static readonly byte[] encIvInfo = Encoding.ASCII.GetBytes("enc_iv");
        private static readonly byte[] defaultPreamble = { 0x32, 0x4e };
        private static readonly byte[] version = { 0x01, 0x00 };

        private bool passwordUsed;
        private byte[]? passwordIkm;
        private byte[]? passwordSalt;
        private readonly KeyDerivationAlgorithm keyDerivationAlgorithm;
        private readonly byte[] preamble;
        private readonly int headerSize;

        public bool IsPasswordUsed => passwordUsed;

        public KeyFileEncryptor(KeyDerivationAlgorithm keyDerivationAlgorithm, byte[]? preamble = null)
        {
            this.preamble = preamble ?? defaultPreamble;
            headerSize = HeaderSizeWithoutPreamble + this.preamble.Length;
            this.keyDerivationAlgorithm = keyDerivationAlgorithm;
        }

        public KeyFileEncryptor(string password, KeyDerivationAlgorithm keyDerivationAlgorithm,
            byte[]? preamble = null) : this(keyDerivationAlgorithm, preamble)
        {
            SetPassword(password);
        }

        public void SetPassword(string password = "")
        {
            // An empty or null password still derives key material, so the file is encrypted
            // either way; the flag only records whether a password was given.
            passwordUsed = !string.IsNullOrEmpty(password);
            passwordSalt = RandomNumberGenerator.GetBytes(SaltSize);
            passwordIkm = keyDerivationAlgorithm.DeriveKey(password, passwordSalt);
        }

        public bool CheckPassword(string password)
        {
            // Re-derives with the stored salt and compares the result with the stored key
            // material, so each check pays the full derivation cost.
            return passwordIkm!.SequenceEqual(keyDerivationAlgorithm.DeriveKey(password, passwordSalt!));
        }

        public byte[] Encrypt(byte[] input)
        {
            var passwordFlag = BoolToPasswordFlag(passwordUsed);

            // A new salt on each call gives a new key and nonce, so repeated encryptions under one
            // password do not share a GCM nonce unless the random salts collide.
            var encryptionSalt = RandomNumberGenerator.GetBytes(SaltSize);

            var encKey = Hkdf(passwordIkm!, encryptionSalt, encKeyInfo, KeySize);
            var encIv = Hkdf(passwordIkm!, encryptionSalt, encIvInfo, NonceSize);

            var aesGcm = GetAesGcm(true, encKey, encIv, passwordFlag);
            var resultSize = aesGcm.GetOutputSize(input.Length);

            // For example, with the default preamble and 100 input bytes: 37 header + 100
            // ciphertext + 16 tag = 153 bytes.
            var result = new byte[headerSize + resultSize];

            Buffer.BlockCopy(preamble, 0, result, 0, preamble.Length);
            Buffer.BlockCopy(version, 0, result, preamble.Length, version.Length);
            result[preamble.Length + version.Length] = passwordFlag;
            Buffer.BlockCopy(passwordSalt!, 0, result, preamble.Length + version.Length + 1, passwordSalt!.Length);
            // With the default preamble: bytes 0–1 preamble, 2–3 version, 4 flag, 5–20 password
            // salt, 21–36 encryption salt. Both salts are SaltSize long, so the password salt's
            // length also sizes this copy.
            Buffer.BlockCopy(encryptionSalt, 0, result, preamble.Length + version.Length + 1 + passwordSalt.Length,
                passwordSalt.Length);

            var l = aesGcm.ProcessBytes(input, 0, input.Length, result, headerSize);
            aesGcm.DoFinal(result, headerSize + l);
            return result;
        }

        private static byte[] Hkdf(byte[] passwordIkm, byte[] encryptionSalt, byte[] info, int length)
        {
            var result = new byte[length];

            var hkdf = new HkdfBytesGenerator(new Sha256Digest());
            hkdf.Init(new HkdfParameters(passwordIkm, encryptionSalt, info));
            hkdf.GenerateBytes(result, 0, length);

            return result;
        }

        private static GcmBlockCipher GetAesGcm(bool forEncryption, byte[] key, byte[] nonce, byte passwordUsed)
        {
            var aesGcm = new GcmBlockCipher(new AesEngine());
            var aesKey = new KeyParameter(key);
            // The version and flag form the associated data. The preamble and salts are not part
            // of it, but a changed salt changes the key, so the tag check still fails.
            var gcmParameters = new AeadParameters(aesKey, TagSize * 8, nonce, new[]
            {
                version[0], version[1], passwordUsed
            });

            aesGcm.Init(forEncryption, gcmParameters);

            return aesGcm;
        }

        /// <summary>
        /// Rejects input shorter than header plus tag, then checks the preamble and version. The
        /// salts and flag are checked only by the GCM tag.
        /// </summary>
        private void AssertVersion(byte[] input)
        {
            if (input.Length < headerSize + TagSize)
            {
                throw new ArgumentException("Not enough input data");
            }

            if (!input.Take(preamble.Length).SequenceEqual(preamble))
            {
                throw new UnsupportedVersion("Invalid file type");
            }

            if (input[preamble.Length] != version[0] || input[preamble.Length + 1] != version[1])
            {
                throw new UnsupportedVersion("Version mismatch");
            }
        }

        private byte BoolToPasswordFlag(bool isPasswordUsed)
        {
            return (byte)(isPasswordUsed ? 0x01 : 0x00);
        }

        public bool IsValidInput(byte[] input)
        {
            return input.Length >= headerSize + TagSize && input.Take(preamble.Length).SequenceEqual(preamble);
        }

        public bool IsPasswordFlagSet(byte[] input)
        {
            AssertVersion(input);
            // Any non-zero byte counts as set. Decrypt then rebuilds the associated data with
            // 0x01, so a stored flag of 0x02 fails the tag check.
            return input[preamble.Length + version.Length] != 0;
        }

        public byte[] Decrypt(byte[] input, string password)
        {
            AssertVersion(input);

            var passwordFlag = IsPasswordFlagSet(input);

            // Every failure in this block becomes a DecryptException with the cause as its inner
            // exception, including the tag mismatch from a wrong password. Header errors raised by
            // AssertVersion before the try are not wrapped.
            try
            {
                var passwordSalt = input[(preamble.Length + version.Length + 1)..(preamble.Length + version.Length + 1 + SaltSize)];
                var passwordIkm = keyDerivationAlgorithm.DeriveKey(password, passwordSalt);
                var encryptionSalt =  input[(preamble.Length + version.Length + 1 + SaltSize)..(preamble.Length + version.Length + 1 + SaltSize + SaltSize)];
                var encKey = Hkdf(passwordIkm, encryptionSalt, encKeyInfo, KeySize);
                var encIv = Hkdf(passwordIkm, encryptionSalt, encIvInfo, NonceSize);
                var aesGcm = GetAesGcm(false, encKey, encIv, BoolToPasswordFlag(passwordFlag));
                var buffer = new byte[aesGcm.GetOutputSize(input.Length - headerSize)];
                var l = aesGcm.ProcessBytes(input, headerSize, input.Length - headerSize, buffer, 0);
                aesGcm.DoFinal(buffer, l);
                // State is adopted only after DoFinal has accepted the tag, so a wrong password
                // leaves the previous state as it was. A later Encrypt then reuses this file's
                // password salt and key material.
                this.passwordUsed = passwordFlag;
                this.passwordSalt = passwordSalt;
                this.passwordIkm = passwordIkm;

                return buffer;
            }
            catch (Exception ex)
            {
                throw new DecryptException("Unable to decrypt", ex);
            }
        }

        /// <summary>
        /// Decrypts data asynchronously by performing the operation on a background thread. 
        /// </summary>
        public async Task<byte[]> DecryptAsync(byte[] input, string password, CancellationToken cancellationToken)
        {
            // The token only stops the work from starting. Once running, Decrypt runs to the end
            // and still updates this instance's state.
            return await Task.Run(() => Decrypt(input, password), cancellationToken);
        }

        public static byte[] Decrypt(byte[] input, string password, KeyDerivationAlgorithm keyDerivationAlgorithm,
            byte[]? preamble = null)
        {
            // This instance is thrown away, so the password state adopted on success is discarded.
            var encryptor = new KeyFileEncryptor(keyDerivationAlgorithm, preamble);
            return encryptor.Decrypt(input, password);
        }
    }

    public class DecryptException : Exception
    {
        public DecryptException(string msg, Exception? ex = null) : base(msg, ex)
        {
        }
    }

    /// <summary>
    /// Derives from DecryptException, so catching DecryptException also covers preamble and version
    /// errors.
    /// </summary>
    public class UnsupportedVersion : DecryptException
    {
        public UnsupportedVersion(string msg) : base(msg)
        {
        }
    }
}
