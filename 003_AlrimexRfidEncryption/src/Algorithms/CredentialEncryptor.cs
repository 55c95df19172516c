using Alrimex.Rfid.Common.Helpers;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Alrimex.Rfid.Encryption.Algorithms
{
    public class CredentialEncryptor
    {
        public static byte[] Encrypt(byte[] key, byte[] data, byte[] uid, byte fileId, byte[] nonce, byte[] version)
        {
            // The version is authenticated but not encrypted; decryption must pass the same bytes.
            var AesGcm = CredentialEncryptor.AesGcm(true, key, uid, fileId, nonce);
            var result = new byte[AesGcm.GetOutputSize(data.Length)];
            AesGcm.ProcessAadBytes(version, 0, version.Length);
            var l = AesGcm.ProcessBytes(data, 0, data.Length, result, 0);
            AesGcm.DoFinal(result, l);
            return result;
        }

        public static byte[] Decrypt(byte[] key, byte[] encryptedData, byte[] uid, byte fileId, byte[] nonce,
            byte[] version)
        {
            var AesGcm = CredentialEncryptor.AesGcm(false, key, uid, fileId, nonce);
            var result = new byte[AesGcm.GetOutputSize(encryptedData.Length)];
            AesGcm.ProcessAadBytes(version, 0, version.Length);
            var l = AesGcm.ProcessBytes(encryptedData, 0, encryptedData.Length, result, 0);
            // DoFinal throws on a tag mismatch, so a tampered or wrongly bound payload never
            // returns plaintext.
            AesGcm.DoFinal(result, l);
            return result;
        }

        /// <summary>
        /// The IV is uid, then file id, then nonce. It must never repeat under one key: a repeated
        /// GCM IV exposes the plaintext and the authentication key.
        /// </summary>
        private static GcmBlockCipher AesGcm(bool forEncryption, byte[] key, byte[] uid, byte fileId, byte[] nonce)
        {
            var AesGcm = new GcmBlockCipher(new AesEngine());
            var aesKey = new KeyParameter(key);
            var nb = uid.Concat(fileId).Concat(nonce).ToArray();
            var aesGcmIv = new ParametersWithIV(aesKey, nb);
            AesGcm.Init(forEncryption, aesGcmIv);
            return AesGcm;
        }
    }
}
