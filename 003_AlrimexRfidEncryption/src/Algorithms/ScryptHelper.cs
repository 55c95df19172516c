/*
 * Runs scrypt with two fixed cost profiles, with strings UTF-8 encoded first. The intermediate
 * profile (N 262144, r 8, p 7) gives 32 bytes; the user-password profile (N 65536, r 8, p 1) gives
 * 16 bytes.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Generators;

namespace Alrimex.Rfid.Encryption.Algorithms
{
    public static class ScryptHelper
    {
        /// <summary>
        /// Scrypt memory is about 128·N·r bytes: 128·262144·8 = 256 MiB here, and 64 MiB at
        /// UserPasswordCost.
        /// </summary>
        private const int N = 262144;
        private const int r = 8;
        private const int p = 7;
        private const int IntermediateKeyLength = 32;
        private const int AesKeyLength = 16;
        private const int UserPasswordCost = 65536;

        public static byte[] GenerateIntermediate(string data, byte[] salt)
        {
            return GenerateIntermediate(InputStringToBytes(data), salt);
        }

        internal static byte[] InputStringToBytes(string input)
        {
            return Encoding.UTF8.GetBytes(input);
        }

        public static byte[] GenerateIntermediate(byte[] data, byte[] salt)
        {
            return SCrypt.Generate(data, salt, N, r, p, IntermediateKeyLength);
        }

        public static byte[] GenerateUserPassword(byte[] data, byte[] salt)
        {
            return SCrypt.Generate(data, salt, UserPasswordCost, r, 1, AesKeyLength);
        }
    }
}
