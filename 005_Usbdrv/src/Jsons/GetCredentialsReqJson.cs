namespace Usbdrv.Jsons;

/// <summary>
/// Asks the web page for the credentials to pair a phone with.
/// </summary>
public class GetCredentialsReqJson : Message
{
    public GetCredentialsReqJson()
    {
        MsgType = Json.MessageType.GetCredentialsReq;
    }
}
