/*
 * Signs and verifies data with ECDSA over SHA-256 on the curve SignatureKeyPair.CurveSpec, and
 * derives key pairs from a seed. The byte-array overloads only convert keys through
 * SignatureKeyPair and delegate. Both typed overloads reject a key whose domain parameters differ
 * from CurveSpec before any work is done. Signing and verifying build their signer through the
 * same factory, so hash and encoding match on both sides.
 */
using Alrimex.Rfid.Common;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace Alrimex.Rfid.Encryption.Algorithms
{
    public static class CredentialSigner
    {
        public static byte[] Sign(byte[] privateKey, byte[] data)
        {
            return Sign(SignatureKeyPair.GetPrivateKeyFromBinary(privateKey), data);
        }

        public static byte[] Sign(ECPrivateKeyParameters privateKey, byte[] data)
        {
            // The check compares domain parameters, so a key on any other curve throws
            // InvalidOperationException instead of being used.
            if (!privateKey.Parameters.Equals(SignatureKeyPair.CurveSpec))
            {
                throw new InvalidOperationException("Private key parameters is not on secp256r1 curve");
            }

            var signer = GetSigner();
            signer.Init(true, privateKey);

            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        public static bool Verify(byte[] publicKey, byte[] data, byte[] signature)
        {
            return Verify(SignatureKeyPair.GetPublicKeyFromBinary(publicKey), data, signature);
        }

        public static bool Verify(ECPublicKeyParameters publicKey, byte[] data, byte[] signature)
        {
            if (!publicKey.Parameters.Equals(SignatureKeyPair.CurveSpec))
            {
                throw new InvalidOperationException("Public key parameters is not on secp256r1 curve");
            }

            var signer = GetSigner();
            signer.Init(false, publicKey);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }

        private static ISigner GetSigner()
        {
            var md = DigestUtilities.GetDigest("SHA256");
            // The nonce k comes from an HMAC-SHA256 calculator, so the same key and data always
            // give the same signature. PlainDsaEncoding writes r and s as fixed-length big-endian
            // halves rather than DER, so a verifier must expect that raw form.
            return new DsaDigestSigner(new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest())), md,
                PlainDsaEncoding.Instance);
        }

        public static SignatureKeyPair GenerateKeyPair(byte[] key)
        {
            var prng = GetPrngWithSeed(key);
            var genParams = new ECKeyGenerationParameters(SignatureKeyPair.CurveSpec, prng);
            var generator = new ECKeyPairGenerator();
            generator.Init(genParams);
            var pair = generator.GenerateKeyPair();
            return new SignatureKeyPair
            {
                PrivateKey = (ECPrivateKeyParameters)pair.Private,
                PublicKey = (ECPublicKeyParameters)pair.Public,
            };
        }

        private static SecureRandom GetPrngWithSeed(byte[] key)
        {
            // With autoSeed false the generator holds only the seed set next, so the same key
            // always yields the same key pair. GenerateKeyPair is therefore a deterministic
            // derivation, not random generation.
            var prng = SecureRandom.GetInstance("SHA256PRNG", false);
            prng.SetSeed(key);
            return prng;
        }
    }
}
