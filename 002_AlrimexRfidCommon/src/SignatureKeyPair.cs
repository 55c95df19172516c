/*
 * Holds a secp256r1 EC key pair from BouncyCastle and converts keys between objects and byte
 * forms. ToBinary and FromBinary round-trip a pair through DER-encoded private key info and
 * SubjectPublicKeyInfo. Raw public keys are 64 bytes, X then Y, each a 32-byte big-endian unsigned
 * number, or the same as 128 hex digits. Parsing a raw key builds a point on the shared curve.
 * BinaryDto is the plain container that InstallationKeys stores.
 */
using System;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace Alrimex.Rfid.Common;

public class SignatureKeyPair
{
    /// <summary>
    /// The raw-key parsers build points on this shared curve. Keys decoded from DER carry their own
    /// parameters instead.
    /// </summary>
    public static readonly X9ECParameters Curve = Org.BouncyCastle.Asn1.Sec.SecNamedCurves.GetByName("secp256r1");

    public static readonly ECDomainParameters CurveSpec = new(Curve);

    public ECPrivateKeyParameters PrivateKey { get; set; }

    public ECPublicKeyParameters PublicKey { get; set; }

    public BinaryDto ToBinary() => new()
    {
        Private = GetPrivateKeyBinary(PrivateKey),
        Public = GetPublicKeyBinary(PublicKey)
    };

    /// <summary>
    /// Each half is decoded on its own, so the public key is taken as stored and not derived from
    /// the private key.
    /// </summary>
    public static SignatureKeyPair FromBinary(BinaryDto data) => new()
    {
        PrivateKey = GetPrivateKeyFromBinary(data.Private),
        PublicKey = GetPublicKeyFromBinary(data.Public)
    };

    public static byte[] GetPrivateKeyBinary(ECPrivateKeyParameters key)
    {
        var keyInfo = PrivateKeyInfoFactory.CreatePrivateKeyInfo(key);

        // DER encoding of the PKCS#8 structure, which FromBinary reads back through
        // PrivateKeyFactory.
        return keyInfo.ToAsn1Object().GetDerEncoded();
    }

    public static byte[] GetPublicKeyBinary(ECPublicKeyParameters key)
    {
        return SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key).ToAsn1Object().GetDerEncoded();
    }

    public static ECPrivateKeyParameters GetPrivateKeyFromBinary(byte[] data)
    {
        // Keys that decode to a non-EC type fail this pattern test and throw.
        if (Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(data) is not ECPrivateKeyParameters priv)
        {
            throw new InvalidOperationException("Unable to get private key from binary data");
        }

        return priv;
    }

    public static ECPublicKeyParameters GetPublicKeyFromBinary(byte[] data)
    {
        if (Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(data) is not ECPublicKeyParameters pub)
        {
            throw new InvalidOperationException("Unable to get public key from binary data");
        }

        return pub;
    }

    public static byte[] GetRawPublicKey(ECPublicKeyParameters key)
    {
        // The field size in bits over 8 gives the coordinate width: 256 bits gives 32 bytes each
        // and 64 in total.
        var size = key.Parameters.Curve.FieldSize / 8;

        var coordX = key.Q.XCoord.ToBigInteger();
        var coordY = key.Q.YCoord.ToBigInteger();

        return CombineTwoNumbers(coordX, coordY, size);
    }

    internal static byte[] CombineTwoNumbers(Org.BouncyCastle.Math.BigInteger x, Org.BouncyCastle.Math.BigInteger y, int size)
    {
        // ToByteArrayUnsigned drops leading zero bytes, so a short coordinate is right-aligned: a
        // 31-byte X fills positions 1 to 31, and position 0 stays zero.
        var xBuffer = x.ToByteArrayUnsigned();
        var yBuffer = y.ToByteArrayUnsigned();
        var buffer = new byte[size * 2];
        Array.Copy(xBuffer, 0, buffer, size - xBuffer.Length, xBuffer.Length);
        // Y is placed in the second half, e.g. positions 32 to 63 when size is 32, and
        // right-aligned in the same way.
        Array.Copy(yBuffer, 0, buffer, size + (size - yBuffer.Length), yBuffer.Length);
        return buffer;
    }

    public static ECPublicKeyParameters ParseRawPublicKey(byte[] raw)
    {
        if (raw.Length != 64)
        {
            throw new ArgumentOutOfRangeException(nameof(raw), "Invalid length (raw key need to be 128 char long)");
        }

        var xBytes = raw[..32];
        var yBytes = raw[32..64];
        // Sign 1 reads each 32-byte half as a positive big-endian number.
        var x = new Org.BouncyCastle.Math.BigInteger(1, xBytes);
        var y = new Org.BouncyCastle.Math.BigInteger(1, yBytes);
        var pub = CurveSpec.Curve.CreatePoint(x, y);
        return new ECPublicKeyParameters(pub, CurveSpec);
    }

    public static ECPublicKeyParameters ParseRawPublicKey(string raw)
    {
        if (raw.Length != 128)
        {
            throw new ArgumentOutOfRangeException(nameof(raw), "Invalid length (raw key need to be 128 char long)");
        }

        var xHexString = raw[..64];
        // Same split as the byte overload: the first 64 hex digits are X and the next 64 are Y,
        // each parsed in base 16.
        var yHexString = raw.Substring(64,64);
        var x = new Org.BouncyCastle.Math.BigInteger(xHexString, 16);
        var y = new Org.BouncyCastle.Math.BigInteger(yHexString, 16);
        var pub = CurveSpec.Curve.CreatePoint(x, y);
        return new ECPublicKeyParameters(pub, CurveSpec);
    }

    /// <summary>
    /// Serializable holder for the two DER encodings that ToBinary produces and FromBinary
    /// consumes.
    /// </summary>
    public class BinaryDto
    {
        public byte[]? Private { get; set; }

        public byte[]? Public { get; set; }
    }
}
