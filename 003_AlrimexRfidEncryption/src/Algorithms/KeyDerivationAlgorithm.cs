namespace Alrimex.Rfid.Encryption.Algorithms;

/// <summary>
/// Common interface for uniform access to offline/online key derivation functions.
/// </summary>
public interface KeyDerivationAlgorithm
{
    /// <summary>
    /// Takes an external key prodived by <paramref name="password"/> and a salt to algorithmically generate the actually used key.
    /// This allows to use e.g. a low-entropy password to generate a high-entropy key with sufficient length size and randomness.
    /// </summary>
    /// <param name="password">The input key/password.</param>
    /// <param name="passwordSalt">Salt to be combined with the information from the input key to generate the final (AES) key from <paramref name="password"/>.
    /// For every AES key generated from a given password, exactly one salt has to be used and kept.
    /// A new (AES) key requires a new salt.</param>
    /// <returns>Generated (AES) key.</returns>
    byte[] DeriveKey(string password, byte[] passwordSalt);
}
