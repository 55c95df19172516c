/*
 * Credential that also carries an optional nonce and a settable flag for signature validity.
 */
using System;

namespace Alrimex.Rfid.Common.Picard;

public class EncryptedCredential : Credential
{
    public byte[]? Nonce { get; set; }

    public Boolean IsSignatureValid { get; set; }
}
