/*
 * Turns the encrypted content of a card file into a Credential. The content is checked for a
 * supported version and an exact length, then split into a nonce and an encrypted payload. The
 * payload is decrypted with AES-GCM bound to the card uid, the file id and the version, and split
 * into 18 bytes of credential data and a signature. The signature covers version, data and uid and
 * is checked with the configured public key. A bad signature only sets IsSignatureValid to false,
 * so callers must read that flag.
 */
using System;
using System.Linq;
using Alrimex.Rfid.Common;
using Alrimex.Rfid.Common.Picard;
using Alrimex.Rfid.Encryption.Algorithms;
using Org.BouncyCastle.Crypto.Parameters;

namespace Alrimex.Rfid.Encryption
{
    public class CredentialDecoder
    {
        /// <summary>
        /// Bytes 2–5 hold the nonce; everything from byte 6 on is the encrypted payload with its
        /// GCM tag.
        /// </summary>
        private const int NoncePosition = 2;
        private const int NonceLength = 4;
        private const int EncryptedCredentialPosition = 6;
        private const int CredentialDataSize = 18;

        private readonly byte[] encryptionKey;
        private readonly ECPublicKeyParameters signaturePublicKey;

        [Obsolete]
        public CredentialDecoder(byte[] encryptionKey, byte[] signaturePublicKey)
        {
            this.encryptionKey = encryptionKey;
            this.signaturePublicKey = SignatureKeyPair.GetPublicKeyFromBinary(signaturePublicKey);
        }

        public CredentialDecoder(byte[] encryptionKey, ECPublicKeyParameters signaturePublicKey)
        {
            this.encryptionKey = encryptionKey;
            this.signaturePublicKey = signaturePublicKey;
        }

        public Credential Decode(byte[] content, byte[] uid, byte fileId)
        {
            var version = CredentialVersion.FromBytes(content);

            // The version is checked before the length, so unsupported content fails with
            // InvalidOperationException even when its length is also wrong.
            if (!version.Equals(Credential.SupportedCredentialVersion))
            {
                throw new InvalidOperationException($"Unsupported credential version {version}");
            }

            var credential = DecodeEncryptedCredential(content, uid, fileId, version);
            credential.Version = version;
            return credential;
        }

        private Credential DecodeEncryptedCredential(byte[] content, byte[] uid, byte fileId, CredentialVersion version)
        {
            if (content.Length != Credential.EncryptedSize)
            {
                throw new ArgumentOutOfRangeException(nameof(content));
            }

            var encryptedCredential = new EncryptedCredential();
            encryptedCredential.Nonce = content.Skip(NoncePosition).Take(NonceLength).ToArray();
            var encryptedPayload = content.Skip(EncryptedCredentialPosition).ToArray();

            // Decryption throws on any tag mismatch, such as a wrong key, uid, file id, nonce or
            // version. Content copied to another card or file therefore fails here, before the
            // signature is checked.
            var decryptedPayloadFull = CredentialEncryptor
                .Decrypt(encryptionKey, encryptedPayload, uid, fileId, encryptedCredential.Nonce,
                    version.ToBytesArray());

            var decryptedPayload = decryptedPayloadFull.Take(CredentialDataSize).ToArray();
            var signature = decryptedPayloadFull.Skip(CredentialDataSize).ToArray();

            var signedBytes = GetDataForSignature(decryptedPayload, uid, version).ToArray();
            // A failed verification does not throw; the credential is still parsed and returned
            // with IsSignatureValid false.
            encryptedCredential.IsSignatureValid = CredentialSigner.Verify(signaturePublicKey, signedBytes, signature);


            var credential = DecodeCredential(decryptedPayload);

            encryptedCredential.Version = version;

            encryptedCredential.Data = credential.Data;
            encryptedCredential.Type = credential.Type;

            return encryptedCredential;
        }

        /// <summary>
        /// The signed bytes are the version, the credential data, then the uid; a signer must join
        /// them in this order for Verify to succeed.
        /// </summary>
        public static IEnumerable<byte> GetDataForSignature(IEnumerable<byte> credentialData, IEnumerable<byte> uid,
            CredentialVersion version)
        {
            return version.ToBytes().Concat(credentialData).Concat(uid);
        }

        private Credential DecodeCredential(byte[] content)
        {
            if (!Credential.TryParse(content, out var credential))
            {
                throw new ArgumentException("Invalid credential data");
            }

            return credential!;
        }
    }
}
