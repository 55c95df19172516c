/*
 * Two KeyDerivationAlgorithm implementations turn a password and a salt into key material, and a
 * null password counts as empty. The scrypt one yields 16 bytes and the PBKDF2 one 32 bytes.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Alrimex.Rfid.Encryption.Algorithms
{
    public class ScryptKeyDerivation : KeyDerivationAlgorithm
    {
        public byte[] DeriveKey(string password, byte[] passwordSalt)
        {
            return ScryptHelper.GenerateUserPassword(Encoding.UTF8.GetBytes(password ?? ""), passwordSalt);
        }
    }

    public class Pbkdf2KeyDerivation : KeyDerivationAlgorithm
    {
        public byte[] DeriveKey(string password, byte[] passwordSalt)
        {
            const int aesKeyLength = 32;
            var pbkdf2 = new Pkcs5S2ParametersGenerator(new Sha256Digest());
            pbkdf2.Init(Encoding.UTF8.GetBytes(password ?? ""), passwordSalt, 100000);

            // "aes256" only labels the parameter; the length comes from the bit count, 32·8 = 256
            // bits.
            return ((KeyParameter)pbkdf2.GenerateDerivedParameters("aes256", aesKeyLength * 8)).GetKey();
        }
    }
}
