/*
 * Installation key material held as optional byte arrays, plus signature keys in DER binary form.
 */
using System.Text.Json.Serialization;
using Alrimex.Rfid.Common.Desfire;

namespace Alrimex.Rfid.Common.Picard;

public class InstallationKeys
{
    public byte[]? MasterEncryptionIntermediateKey { get; set; }

    public byte[]? PiccKey { get; set; }

    public byte[]? AppSeed { get; set; }

    public byte[]? AppMasterKey { get; set; }

    public byte[]? AppReadKey { get; set; }

    public byte[]? AppAuthenticationKey { get; set; }

    public byte[]? CredentialEncryptionKey { get; set; }

    public SignatureKeyPair.BinaryDto? SignatureKeys { get; set; }

    /// <summary>
    /// Wraps AppAuthenticationKey as an AES DesfireKey for auth step key 2. AppAuthenticationKey
    /// has to be set first.
    /// </summary>
    public DesfireKey GetAppAuthenticationKey() => new(DesfireAuthStep.DesfireAuthStepKey2,
        DesfireKey.KeyTypes.Aes, AppAuthenticationKey!);

    /// <summary>
    /// Left out of JSON and rebuilt from SignatureKeys on every access, so changes to the returned
    /// pair are not stored back.
    /// </summary>
    [JsonIgnore]
    public SignatureKeyPair SignatureKeyPair => SignatureKeyPair.FromBinary(SignatureKeys);
}
