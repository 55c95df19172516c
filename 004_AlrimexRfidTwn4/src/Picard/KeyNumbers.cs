namespace Alrimex.Rfid.Twn4.Picard;

internal static class KeyNumbers
{
    /// <summary>
    /// Key used to manage application operations (creation/deletion of files).
    /// </summary>
    public const byte AppMasterKey = 0;

    /// <summary>
    /// Key used to read data from files.
    /// </summary>
    public const byte AppReadKey = 1;

    /// <summary>
    /// Key used to authenticate and read from files.
    /// </summary>
    public const byte AppAuthKey = 2;
}
