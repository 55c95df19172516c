namespace Alrimex.Rfid.Twn4.Picard;

/// <summary>
/// The secure card application and the key that authenticates the reader to it.
/// </summary>
public class AppKeys
{
    public uint ApplicationId { get; set; }

    public byte[] AppAuthKey { get; set; } = [];
}
