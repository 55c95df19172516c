/*
 * Checks the JSON wire format of the driver's messages with Newtonsoft.Json. Requests deserialize
 * into typed objects, with hex strings turned into byte arrays. Responses serialize with MsgType
 * as a name, error codes as integers and byte arrays as hex. A string that is not hex is rejected
 * with a JsonException.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Usbdrv.Jsons;

namespace Usbdrv.Tests;

public class MessageTests
{
    [Fact]
    public void InitRequestWithASecureCardPartDeserializes()
    {
        // Each pair of hex digits becomes one byte, and lower case is accepted: "3042f5" gives 30
        // 42 F5.
        var req = JsonConvert.DeserializeObject<InitReqJson>(
            "{\"MsgType\":\"InitReq\",\"Params\":{\"ReaderType\":\"Card\",\"Version\":1,\"Timeout\":20," +
            "\"Picard\":{\"Aid\":\"3042f5\",\"AppAuthKey\":\"00112233445566778899AABBCCDDEEFF\"}}}")!;
        Assert.Equal(Json.MessageType.InitReq, req.MsgType);
        Assert.Equal(Json.ReaderType.Card, req.Params.ReaderType);
        Assert.Equal(20, req.Params.Timeout);
        Assert.Equal(new byte[] { 0x30, 0x42, 0xF5 }, req.Params.Picard.Aid);
        Assert.Equal(16, req.Params.Picard.AppAuthKey.Length);
        // ReaderType is given here as the integer 1 rather than a name and still parses. A request
        // without a Picard object leaves Picard null, so readers of Params must check it before
        // touching Aid or AppAuthKey.
        Assert.Null(JsonConvert.DeserializeObject<InitReqJson>("{\"MsgType\":\"InitReq\",\"Params\":{\"ReaderType\":1}}")!.Params.Picard);
    }

    /// <summary>
    /// The message is serialized and parsed back into a JObject, so the asserts check the JSON keys
    /// and values as sent rather than the C# properties.
    /// </summary>
    private static JObject Sent(Message message) => JObject.Parse(JsonConvert.SerializeObject(message));

    [Fact]
    public void ResponsesGoOutWithNamesIntegersAndHex()
    {
        var end = new EndPositiveJson();
        end.Params.Uid = [0x04, 0xAB];
        end.Params.EncryptedCredential = [0x01];
        var json = Sent(end);
        Assert.Equal("End", json["MsgType"]);
        Assert.True((bool)json["Success"]!);
        // Byte arrays go out as upper-case hex with no separators: { 0x04, 0xAB } becomes "04AB".
        Assert.Equal("04AB", json["Params"]!["Uid"]);
        Assert.Equal("01", json["Params"]!["EncryptedCredential"]);

        json = Sent(new EndNegativeJson(Json.Error.TimeoutError, "late"));
        Assert.Equal("End", json["MsgType"]);
        // Error codes are written as numbers, TimeoutError as 12.
        Assert.Equal(12, json["Error"]!["Code"]);
        Assert.Equal("late", json["Error"]!["Description"]);

        var init = new InitRespNegativeJson();
        init.Error.Code = Json.Error.CardReaderUpgradeFirmwareFailed;
        Assert.Equal(24, Sent(init)["Error"]!["Code"]);
        // These asserts pin the numeric values of the error enum, because reordering it would
        // change the codes on the wire.
        Assert.Equal(22, (int)Json.Error.InvalidRequestState);
        Assert.Equal("InitRes", Sent(new InitRespPositiveJson())["MsgType"]);
        // DriverVersion is the assembly version of the assembly that holds Message.
        Assert.Equal(typeof(Message).Assembly.GetName().Version!.ToString(), Sent(new InitRespPositiveJson())["Result"]!["DriverVersion"]);

        Assert.Equal("GetCardKeyReq", Sent(new GetCardKeyReqJson { Uid = [0x04, 0x78] })["MsgType"]);
        Assert.Equal("0478", Sent(new GetCardKeyReqJson { Uid = [0x04, 0x78] })["Uid"]);
        Assert.Equal("GetCredentialsReq", Sent(new GetCredentialsReqJson())["MsgType"]);
        Assert.Equal("InvalidPin", Sent(new InvalidPinJson())["MsgType"]);
    }

    [Fact]
    public void PageResponsesDeserializeIntoWhatIsRead()
    {
        var key = JsonConvert.DeserializeObject<GetCardKeyResJson>("{\"MsgType\":\"GetCardKeyRes\",\"Params\":{\"AppReadKey\":\"0A0B\"}}")!;
        // The base Message reads only MsgType and ignores the missing Params.
        Assert.Equal(Json.MessageType.GetCardKeyRes, JsonConvert.DeserializeObject<Message>("{\"MsgType\":\"GetCardKeyRes\"}")!.MsgType);
        Assert.Equal(new byte[] { 0x0A, 0x0B }, key.Params.AppReadKey);

        // Pin, Location and AuthId stay strings, while AppReadKey above is converted from hex to
        // bytes.
        var credentials = JsonConvert.DeserializeObject<GetCredentialsRespJson>(
            "{\"MsgType\":\"GetCredentialsRes\",\"Params\":{\"Pin\":\"1234\",\"Location\":\"Door\",\"AuthId\":\"0102\",\"KeyId\":\"AA\",\"PubKey\":\"BB\"}}")!;
        Assert.Equal(Json.MessageType.GetCredentialsRes, credentials.MsgType);
        Assert.Equal("1234", credentials.Params.Pin);
        Assert.Equal("Door", credentials.Params.Location);
        Assert.Equal("0102", credentials.Params.AuthId);
    }

    [Fact]
    public void BadHexIsRefused()
    {
        // ThrowsAny accepts JsonException or any subclass. The 'G' in "0G" is what triggers the
        // refusal.
        var ex = Assert.ThrowsAny<JsonException>(() => JsonConvert.DeserializeObject<GetCardKeyResJson>(
            "{\"MsgType\":\"GetCardKeyRes\",\"Params\":{\"AppReadKey\":\"0G\"}}"));
        Assert.Contains("Invalid hexadecimal value", ex.Message);
    }
}
