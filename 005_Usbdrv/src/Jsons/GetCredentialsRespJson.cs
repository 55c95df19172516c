namespace Usbdrv.Jsons;

/// <summary>
/// The credentials the web page sends for pairing; the binary values are hex strings.
/// </summary>
public class GetCredentialsRespJson : Message
{
    public GetCredentialsRespJsonParams Params { get; set; }

    public class GetCredentialsRespJsonParams
    {
        public string Pin { get; set; }
        public string Location { get; set; }
        public string AuthId { get; set; }
        public string KeyId { get; set; }
        public string PubKey { get; set; }
    }

    public GetCredentialsRespJson()
    {
        MsgType = Json.MessageType.GetCredentialsRes;
    }
}
