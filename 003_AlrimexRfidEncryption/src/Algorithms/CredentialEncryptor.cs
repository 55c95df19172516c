/*
 * Encrypts and decrypts card credential payloads with AES-GCM. Both directions use one setup
 * method, so the IV is always the uid, the file id and the nonce joined in that order. The version
 * bytes go in as associated data: they are authenticated but not encrypted, and must match on both
 * sides.
 */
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
            var aesGcm = AesGcm(true, key, uid, fileId, nonce);
            var result = new byte[aesGcm.GetOutputSize(data.Length)];
            aesGcm.ProcessAadBytes(version, 0, version.Length);
            var l = aesGcm.ProcessBytes(data, 0, data.Length, result, 0);
            // DoFinal writes the 16-byte GCM tag after the l ciphertext bytes, so the output is
            // the data length plus 16.
            aesGcm.DoFinal(result, l);
            return result;
        }

        public static byte[] Decrypt(byte[] key, byte[] encryptedData, byte[] uid, byte fileId, byte[] nonce,
            byte[] version)
        {
            var aesGcm = AesGcm(false, key, uid, fileId, nonce);
            var result = new byte[aesGcm.GetOutputSize(encryptedData.Length)];
            aesGcm.ProcessAadBytes(version, 0, version.Length);
            var l = aesGcm.ProcessBytes(encryptedData, 0, encryptedData.Length, result, 0);
            // DoFinal checks the tag and throws if the key, IV, version or data differ. The method
            // then throws instead of returning plaintext.
            aesGcm.DoFinal(result, l);
            return result;
        }

        private static GcmBlockCipher AesGcm(bool forEncryption, byte[] key, byte[] uid, byte fileId, byte[] nonce)
        {
            var aesGcm = new GcmBlockCipher(new AesEngine());
            var aesKey = new KeyParameter(key);
            var iv = uid.Concat(fileId).Concat(nonce).ToArray();
            var aesGcmIv = new ParametersWithIV(aesKey, iv);
            aesGcm.Init(forEncryption, aesGcmIv);
            return aesGcm;
        }
    }
}
