/*
 * Derives fixed-length keys with HKDF-SHA256, using no salt and the info string encoded as ASCII.
 * The two public methods differ only in output length: 32 bytes for an intermediate key and 16
 * bytes for an AES key.
 */
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Alrimex.Rfid.Encryption.Algorithms
{
    public class HkdfHelper
    {
        private const int IntermediateKeyLength = 32;
        private const int AesKeyLength = 16;

        private static byte[] Generate(byte[] ikm, string info, int length)
        {
            var hkdf = new HkdfBytesGenerator(new Sha256Digest());
            // Characters outside ASCII encode as '?', so two info strings that differ only in such
            // characters derive the same key.
            var parameters = new HkdfParameters(ikm, null, System.Text.Encoding.ASCII.GetBytes(info));
            var bytes = new byte[length];
            hkdf.Init(parameters);
            hkdf.GenerateBytes(bytes, 0, length);

            return bytes;
        }

        public static byte[] GenerateIntermediateKey(byte[] ikm, string info)
        {
            return Generate(ikm, info, IntermediateKeyLength);
        }

        public static byte[] GenerateAesKey(byte[] ikm, string info)
        {
            return Generate(ikm, info, AesKeyLength);
        }
    }
}
