namespace Usbdrv.Jsons;

/// <summary>
/// Tells the web page that the phone sent a wrong PIN.
/// </summary>
public class InvalidPinJson : Message
{
    public InvalidPinJson()
    {
        MsgType = Json.MessageType.InvalidPin;
    }
}
