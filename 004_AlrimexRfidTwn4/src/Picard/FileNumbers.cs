namespace Alrimex.Rfid.Twn4.Picard;

public static class FileNumbers
{
    /// <summary>
    /// File used to store a cryptographic hash.
    /// </summary>
    public const byte HashFile = 1;

    /// <summary>
    /// Used to report the version of reader app settings
    /// </summary>
    public const byte VersionFile = 2;

    /// <summary>
    /// File holding the credential.
    /// </summary>
    public const byte CredentialFile = 3;
}
