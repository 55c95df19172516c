/*
 * Generates an RSA key pair for the session, publishes its DER-encoded public key and an 8-byte id
 * derived from it, and offers RSA encryption and decryption with that pair. CreateAES then mixes a
 * client random with a fresh server random into two AES-128 keys, one for each direction, which
 * EncryptAES and DecryptAES use. CreateAES must run before either AES method, and ServerRandom
 * stays null until then.
 */
using System.Linq;
using System.Text;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Generators;
using System.Security.Cryptography;

namespace Usbdrv
{
    public class Crypto
    {
        /// <summary>
        /// Created once in the constructor; EncryptRSA uses the public half and DecryptRSA the
        /// private half.
        /// </summary>
        AsymmetricCipherKeyPair _pair;
        /// <summary>
        /// Both transforms are null until CreateAES assigns them.
        /// </summary>
        ICryptoTransform _aesEncryptor; ICryptoTransform _aesDecryptor;

        byte[] _serverRandom = null;

        public Crypto()
        {
            GenerateKeys();
        }

        private void GenerateKeys()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            _pair = generator.GenerateKeyPair();

            // Output public key:
            RsaKeyParameters publicKey = (RsaKeyParameters)_pair.Public;
            SubjectPublicKeyInfo keyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey);

            // These SubjectPublicKeyInfo bytes are what gets hashed into MobileKeyId.
            PubKeyDerFormat = keyInfo.GetDerEncoded();

            // Make large hash out of it with sha1
            SHA1 sha1Managed = System.Security.Cryptography.SHA1.Create();
            // SHA-1 yields 20 bytes, so skipping 12 keeps bytes 12 through 19 as the 8-byte id.
            byte[] pubkeyHash = sha1Managed.ComputeHash(PubKeyDerFormat);

            //Take last 8 bytes of hashed key
            MobileKeyId = pubkeyHash.Skip(pubkeyHash.Length - 8).ToArray();
            sha1Managed.Clear();
        }

        public byte[] EncryptRSA(byte[] input)
        {
            IBufferedCipher c = Org.BouncyCastle.Security.CipherUtilities.GetCipher("RSA//PKCS1Padding");
            // With PKCS#1 v1.5 padding and a 1024-bit key, input can be at most 128 - 11 = 117
            // bytes.
            c.Init(true, new ParametersWithRandom(_pair.Public, new SecureRandom()));
            return c.DoFinal(input);
        }

        public byte[] DecryptRSA(byte[] input)
        {
            IBufferedCipher c = Org.BouncyCastle.Security.CipherUtilities.GetCipher("RSA//PKCS1Padding");
            c.Init(false, _pair.Private);
            return c.DoFinal(input);
        }

        public byte[] MobileKeyId { get; set; }
        public byte[] PubKeyDerFormat { get; private set; }

        public byte[] SHA1Hash(byte[] input)
        {
            SHA1Managed shaHasher = new SHA1Managed();
            byte[] sha1hashArr = shaHasher.ComputeHash(input);
            shaHasher.Clear();
            return sha1hashArr;
        }

        public void CreateAES(byte[] clientRandom)
        {
            using (AesManaged myAes = new AesManaged())
            {
                myAes.Mode = CipherMode.CBC;
                myAes.Padding = PaddingMode.None;

                byte[] ivBuffer = new byte[16];

                // A new server random is drawn on every call, so calling CreateAES again replaces
                // both keys.
                _serverRandom = new byte[16];
                RandomNumberGenerator.Create().GetBytes(_serverRandom);

                // The key material is clientRandom, then serverRandom, then a 13-byte ASCII label.
                // SHA-1 of that is cut to 16 bytes for AES-128, and the different labels give each
                // direction its own key.
                byte[] AesEncrKey = clientRandom.Concat(_serverRandom).Concat(System.Text.Encoding.ASCII.GetBytes("enc-857580743")).ToArray();
                byte[] AesEncrKeySha1 = SHA1Hash(AesEncrKey).Take(16).ToArray();
                _aesEncryptor = myAes.CreateEncryptor(AesEncrKeySha1, ivBuffer);

                byte[] AesDecrKey = clientRandom.Concat(_serverRandom).Concat(System.Text.Encoding.ASCII.GetBytes("dec-734296137")).ToArray();
                byte[] AesDecrKeySha1 = SHA1Hash(AesDecrKey).Take(16).ToArray();
                _aesDecryptor = myAes.CreateDecryptor(AesDecrKeySha1, ivBuffer);
            }
        }

        public byte[] EncryptAES(byte[] input)
        {
            // With PaddingMode.None, input length must be a multiple of 16, and the output has the
            // same length. The CBC chain continues across calls, so messages must be processed in
            // order.
            byte[] encryptedBytes = new byte[input.Length];
            _aesEncryptor.TransformBlock(input, 0, input.Length, encryptedBytes, 0);
            return encryptedBytes;
        }

        public byte[] DecryptAES(byte[] input)
        {
            byte[] decryptedBytes = new byte[input.Length];
            _aesDecryptor.TransformBlock(input, 0, input.Length, decryptedBytes, 0);
            return decryptedBytes;
        }

        internal void FillWithRandomBytes(byte[] buffer)
        {
            // Fills the caller's buffer in place, whatever its length.
            var rand = RandomNumberGenerator.Create();
            rand.GetBytes(buffer);
        }

        /// <summary>
        /// Returns the server random from the latest CreateAES, or null before it.
        /// </summary>
        public byte[] ServerRandom { get => _serverRandom; }
    }
}
