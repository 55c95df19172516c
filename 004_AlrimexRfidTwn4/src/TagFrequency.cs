namespace Alrimex.Rfid.Twn4;

public enum TagFrequency
{
    /// <summary>
    /// Zero stands for no frequency detected.
    /// </summary>
    Unknown = 0,
    LF = 1, // TWN4_LF = 0x01, 
    HF = 2, // TWN4_HF = 0x02);
}
