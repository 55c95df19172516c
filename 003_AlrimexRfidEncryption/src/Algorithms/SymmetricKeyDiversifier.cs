using System;
using System.Text;

using NLog;

using Alrimex.Rfid.Common.Desfire;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Modes;

namespace Alrimex.Rfid.Encryption.Algorithms;

/// <summary>
/// Provides method for generating app-specific Mifare-DESFire AES key from
/// one master key and app-specific input data.<br/><br/>
/// 
/// Input for diversification includes: tag UID, app AID, and symmetric key,
/// which is used for diversification input data signing (CMAC).<br/><br/>
/// 
/// Spec document: <a href="http://www.nxp.com/documents/application_note/AN10922.pdf">AN10922.pdf</a>
/// Material: <a href="http://www.nxp.com/documents/application_note/AN10957.pdf">AN10957.pdf</a>
/// </summary>
public static class SymmetricKeyDiversifier
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    private static readonly byte[] DefaultSystemIdentifier = Encoding.ASCII.GetBytes("demo-card");

    private const byte CONSTANT_128 = 0x87;
    private const byte CONSTANT_64 = 0x1b;

    /// <summary>
    /// Assembles diversification input data, signs it and returns resulting diversified key.
    /// </summary>
    /// <param name="key">
    /// Master card key, 16-byte length.
    /// </param>
    /// <param name="uid">
    /// Card/tag UID in bytes. It should have length 7.
    /// </param>
    /// <param name="aid">
    /// Card app AID, e.g. 0x6EEEEE (See <see cref="DesfireHelper.AidToBytes(uint)"/> to convert from int AID to bytes).
    /// </param>
    /// <param name="systemIdentifier">
    /// System identifier. By default a built-in identifier is used.
    /// </param>
    /// <returns>
    /// Diversified app key.
    /// </returns>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public static byte[] Diversification(byte[] key, byte[] uid, uint aid, byte[]? systemIdentifier = null)
    {
        // AID bytes come from DesfireHelper; the overload below requires exactly three.
        byte[] aidBytes = DesfireHelper.AidToBytes(aid);
        return Diversification(key, uid, aidBytes, systemIdentifier);
    }

    /// <summary>
    /// Assembles diversification input data, signs it and returns resulting diversified key.
    /// </summary>
    /// <param name="key">
    /// Master card key, 16-byte length, AES format.
    /// </param>
    /// <param name="uid">
    /// Card/tag UID in bytes. It should have length 7.
    /// </param>
    /// <param name="aid">
    /// Card app AID as bytes, e.g. 0x6EEEEE (See <see cref="DesfireHelper.AidToBytes(uint)"/> to convert from int AID to bytes).
    /// </param>
    /// <param name="systemIdentifier">
    /// System identifier. By default a built-in identifier is used.
    /// </param>
    /// <returns>
    /// Diversified app key.
    /// </returns>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public static byte[] Diversification(byte[] key, byte[] uid, byte[] aid, byte[]? systemIdentifier = null)
    {
        // CMAC and the output slicing assume an AES-128 key; other lengths are rejected before any
        // work is done.
        if (key.Length != 16)
        {
            throw new ArgumentOutOfRangeException(nameof(key));
        }

        // Every key derived without an explicit identifier shares the built-in one, so changing it
        // changes all default-derived keys.
        if (systemIdentifier == null)
        {
            systemIdentifier = DefaultSystemIdentifier;
        }

        // Create Diversification input block.
        var (input, padded) = DiversificationInput(uid, aid, systemIdentifier);
        byte[] cmacResult = AesCmac(key, input, padded);

        byte[] outputAesKey = new byte[16];
        // The CBC output of the 32-byte block is 32 bytes; the second 16-byte block is the CMAC
        // tag of the whole input and becomes the key. The first block is discarded.
        Array.Copy(cmacResult, 16, outputAesKey, 0, 16);

        return outputAesKey;
    }

    /// <summary>
    /// Generates diversification input for key diversification.
    /// </summary>
    /// <param name="uid">
    /// Card/tag UID in bytes.
    /// </param>
    /// <param name="aid">
    /// App AID in bytes.
    /// </param>
    /// <param name="systemIdentifier">
    /// System identifier.
    /// </param>
    /// <returns>
    /// Generated diversification input and boolean flag defining, if data is padded or not.
    /// </returns>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    // MIFARE Desfire AES Key diversification input block:
    // ------------------------------------------------------------------------------------------
    // |0x01 1 byte| |UID 7 bytes| |AID 3 bytes| |System identifier| |0x80| |0x00 ... 0x00 padding|
    // ------------------------------------------------------------------------------------------
    //
    // Total length: 32 bytes
    internal static (byte[] Input, bool Padded) DiversificationInput(byte[] uid, byte[] aid, byte[] systemIdentifier)
    {
        if (uid.Length != 7)
        {
            throw new ArgumentOutOfRangeException(nameof(uid));
        }

        if (aid.Length != 3)
        {
            throw new ArgumentOutOfRangeException(nameof(aid));
        }

        byte[] diversifyInput = new byte[16 * 2];
        diversifyInput[0] = 1;
        Array.Copy(uid, 0, diversifyInput, 1, uid.Length);
        Array.Copy(aid, 0, diversifyInput, 8, aid.Length);
        Array.Copy(systemIdentifier, 0, diversifyInput, 11, systemIdentifier.Length);
        // The 0x80 marker follows the identifier directly, and the bytes after it stay zero from
        // allocation. A 21-byte identifier fills the 32-byte block, which then takes no padding.
        bool padded = 11 + systemIdentifier.Length < diversifyInput.Length;
        if (padded)
        {
            diversifyInput[11 + systemIdentifier.Length] = 0x80;
        }

        // Padded input gets K2 on the last block, unpadded input K1.
        return (diversifyInput, padded);
    }

    /// <summary>
    /// See https://nvlpubs.nist.gov/nistpubs/Legacy/SP/nistspecialpublication800-38b.pdf.
    /// </summary>
    private static byte[] AesCmac(byte[] key, byte[] input, bool padded)
    {
        var (k1, k2) = GetSubKeys(key);

        byte[] data = ApplySubKeys(input, padded, k1, k2);
        byte[] sum = EncryptAesCbc(data, key);

        return sum;
    }

    internal static byte[] EncryptAesCbc(byte[] input, byte[] key)
    {
        var aes = new CbcBlockCipher(new AesEngine());
        var p = new KeyParameter(key);
        // A zero IV is required for CMAC; any other IV changes every derived key.
        byte[] iv = new byte[16];
        var p2 = new ParametersWithIV(p, iv);

        aes.Init(true, p2);

        // Only two blocks are processed, so input must be exactly 32 bytes; anything past byte 31
        // is ignored.
        byte[] result = new byte[32];
        aes.ProcessBlock(input, 0, result, 0);
        aes.ProcessBlock(input, 16, result, 16);

        return result;
    }

    internal static byte[] ApplySubKeys(byte[] input, bool padded, byte[] k1, byte[] k2)
    {
        byte[] output = new byte[32];
        Array.Copy(input, output, 32);

        // K2 with padding, else K1, is xored into the last block, bytes 16 to 31. Input shorter
        // than 32 bytes throws in Array.Copy.
        int start = 16;
        byte[] target = padded ? k2 : k1;

        for (int i = 0; i < 16; ++i)
        {
            output[start + i] ^= target[i];
        }

        return output;
    }

    internal static byte[] GetK0Key(byte[] key)
    {
        var block0 = new byte[16];
        var k0 = new byte[16];

        var aesKey = new KeyParameter(key);
        var engine = new AesEngine();
        engine.Init(true, aesKey);

        // L = AES(key, 0^128) is the starting value for both subkeys.
        engine.ProcessBlock(block0, 0, k0, 0);

        return k0;
    }

    internal static (byte[], byte[]) GetSubKeys(byte[] key)
    {
        byte[] k0 = GetK0Key(key);

        // K1 = double(L) and K2 = double(K1), computed in GF(2^n).
        byte[] k1 = DoubleLu(k0);
        byte[] k2 = DoubleLu(k1);

        return (k1, k2);
    }

    private static int ShiftLeft(byte[] block, byte[] output)
    {
        int i = block.Length;
        uint bit = 0;
        // Walks from the last byte to the first, so each carry moves into the next more
        // significant byte. The returned carry is the top bit of byte 0.
        while (--i >= 0)
        {
            // Get the next byte.
            uint b = block[i];

            // Push shifted-out bit into previous byte (or the carry if we're at the end).
            output[i] = (byte)((b << 1) | bit);

            // Pull out the bit to shift in.
            bit = (b >> 7) & 1;
        }

        return (int)bit;
    }

    private static byte[] DoubleLu(byte[] input)
    {
        byte[] dst = new byte[input.Length];
        int carry = ShiftLeft(input, dst);

        // Only ever set low-order byte based on Rb,
        // so no need to xor the other bytes, and just check the carry bit once.
        int rb = input.Length == 16 ? CONSTANT_128 : CONSTANT_64;
        // (1 - carry) << 3 is 0 when the top bit was shifted out and 8 otherwise, so Rb is xored
        // in only on carry; shifting a byte-sized Rb right by 8 yields zero.
        dst[(input.Length - 1)] ^= (byte)(rb >> (1 - carry << 3));

        return dst;
    }
}
