using System;
using System.ComponentModel;
using System.Linq;
using Alrimex.Rfid.Common.Helpers;

namespace Alrimex.Rfid.Common.Desfire;
/// <summary>
/// Represents a key to be sent to the Desfire reader
/// </summary>
public class DesfireKey
{
    /// <summary>
    /// The key number on the PICC for the PICC master key
    /// </summary>
    public const byte PiccMasterKeyNo = 0;
        
    /// <summary>
    /// Default factory key for DES/2K3DES
    /// </summary>
    public static readonly DesfireKey DefaultPiccKey = new DesfireKey(0, KeyTypes.Des, new byte[16]);

    /// <summary>
    /// DES keys are held as 16 bytes, so a single DES key must be given in the same 16-byte form as
    /// a 2-key TDEA key.
    /// </summary>
    private const int KeyLengthDes = 16;
    private const int KeyLengthK3Des = 24;
        
    private const int KeyLengthAes = 16;

    /// <summary>
    /// Constructs a new key with the specified properties
    /// </summary>
    /// <param name="number">Index on PICC for the key</param>
    /// <param name="type"></param>
    /// <param name="value">Value of the key on PICC</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if the key number is out of range</exception>
    /// <exception cref="ArgumentException">Thrown if the key type and key length do not
    /// match the length required for the key type</exception>
    public DesfireKey(int number, KeyTypes type, params byte[] value)
    {
        // Only slots 0 to 14 are accepted; anything else throws before any field is set.
        if (number < 0 || number > 14)
        {
            throw new ArgumentOutOfRangeException(nameof(number));
        }
        Number = number;
        Type = type;
        Value = value;
        // Length is checked only here and by explicit calls, because the Type and Value setters do
        // not check it.
        AssertLength();
    }
    /// <remarks>
    /// Key No. are the numbers of the different slots on the PICC memory used to store the keys
    /// such as the PICC master key, application keys etc.
    /// </remarks>
    public int Number { get; set; }
    /// <summary>
    /// The type of the key. This key types is not part of the specification, but obtained from other sources.
    /// Note, that the PICC actually keeps the different key types within the same memory.
    /// The system assumes, that the attached terminal knows, which key type is stored at which position of the memory.
    /// </summary>
    /// <remarks>This key type is not part of the Desfire Specification.</remarks>
    public enum KeyTypes
    {
        /// <summary>
        /// Single DES or 2 Key TDEA Key (3K3DES DEA MAC).<br/>
        /// In fact, there is no distinction between 1 key vs 2 key TDEA in the PICC,<br/>
        /// but have different specified MAC algorithm.<br/>
        /// Hence, it is listed as only 2 key, even in your card in fact is 1 key.<br/>
        /// Note that 1 key TDEA may also use 3-DES MAC.<br/>
        /// DES and 2 Key TDEA has only 2 Cryptographic Modes (i.e. CM.PLAIN and CM.CMAC),<br/>
        /// for CM.PLAIN, there is no difference between Single DES or 2 Key TDEA,<br/>
        /// for CM.CMAC, Single DES uses DES MAC, but 2 Key TDEA uses 3-DES MAC.<br/>
        /// Both use 8 bytes of CMAC length.<br/>
        /// </summary>
        [Description("Single DES or 2 Key TDEA Key")]
        Des,
        /// <summary>
        /// Triple DES (3 Key TDEA). Has no CM.PLAIN, uses 16 bytes CMAC length
        /// </summary>
        [Description("Triple DES (3 Key TDEA)")]
        Des3K3,
        /// <summary>
        /// AES-128 Key. Has no CM.PLAIN, uses 16 bytes CMAC length
        /// </summary>
        [Description("AES-128 Key")]
        Aes,
    }

    /// <summary>
    /// The key type as described in KeyTypes enum
    /// </summary>
    public KeyTypes Type { get; set; }

    /// <summary>
    /// Starts as null! and is always assigned in the constructor, so a constructed key holds the
    /// array it was given.
    /// </summary>
    private byte[] _value = null!;
    /// <summary>
    /// Set the key value
    /// </summary>
    public byte[] Value
    {
        get
        {
            return _value;
        }
        set
        {
            _value = value;
        }
    }

    public override string ToString()
    {
        // Prints the value as hex with an empty separator, e.g. slot 0 with 16 zero bytes gives 32
        // zeros.
        return $"(no: {Number}, {Type}, {Value.ToHexString("")})";
    }

    /// <summary>
    /// Asserts if the length of the key value matches the required length of the key as specified in the type
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    public void AssertLength()
    {
        // A type outside the three listed passes this check, since no branch tests it.
        if ((Type == KeyTypes.Des && Value.Length != KeyLengthDes) ||
            ((Type == KeyTypes.Des3K3) && (Value.Length != KeyLengthK3Des)) ||
            (Type == KeyTypes.Aes && Value.Length != KeyLengthAes))
            {
                throw new ArgumentException("Key length does not match type");
            }
    }

    /// <summary>
    /// Returns the key length matching the key type
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    public static int KeyLength(KeyTypes type)
    {
        switch (type)
        {
            case KeyTypes.Des:
                return KeyLengthDes;
            case KeyTypes.Des3K3:
                return KeyLengthK3Des;
            case KeyTypes.Aes:
                return KeyLengthAes;
            // Reached only by a value cast to KeyTypes that matches no declared member.
            default:
                throw new ArgumentException("Unknown key type");
        }
    }
    protected bool Equals(DesfireKey other)
    {
        // Two keys are equal only when slot, type and every value byte match; SequenceEqual throws
        // if either Value is null.
        return Number == other.Number && Type == other.Type && Value.SequenceEqual(other.Value);
    }

    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return false;
        }
        if (ReferenceEquals(this, obj))
        {
            return true;
        }
        // Exact type match, so a subclass instance never equals a base DesfireKey with the same
        // fields.
        if (obj.GetType() != GetType())
        {
            return false;
        }
        return Equals((DesfireKey)obj);
    }

    /// <summary>
    /// Hashes the same fields Equals compares, byte by byte, so keys with equal contents hash alike
    /// even when they hold separate arrays.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Number);
        hash.Add((int)Type);
        // The null check keeps hashing from throwing when Value was set to null after
        // construction.
        if (Value != null)
        {
            foreach (var b in Value)
            {
                hash.Add(b);
            }
        }
        return hash.ToHashCode();
    }
}
