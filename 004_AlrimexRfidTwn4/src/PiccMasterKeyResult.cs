namespace Alrimex.Rfid.Twn4;

public enum PiccMasterKeyResult
{
    /// <summary>
    /// Unknown key or no key found
    /// </summary>
    Unknown = 0,
    
    /// <summary>
    /// Default factory set key 00 00...
    /// </summary>
    Default = 1,
    
    /// <summary>
    /// key found in dictionary
    /// </summary>
    Known = 2
}
