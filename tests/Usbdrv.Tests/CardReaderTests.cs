using System.Diagnostics;
using Alrimex.Rfid.Common.Desfire;
using Alrimex.Rfid.Common.Picard;
using Alrimex.Rfid.Encryption;
using Alrimex.Rfid.Twn4;
using Alrimex.Rfid.Twn4.Picard;
using Twn4StandIn;
using Usbdrv.ViewModels.Readers.Card;
using TagInfoError = Usbdrv.Rfid.Twn4.TagInfoError;
using Older = Usbdrv.ViewModels.Readers.Card.Twn4;

namespace Usbdrv.Tests;

using CardReaderSettings = Usbdrv.ViewModels.Readers.Card.CardReaderSettings;

/// <summary>
/// The card reader of Usbdrv as MainVM sets it up, on the TWN4 reader stand-in.
/// </summary>
public sealed class CardReaderTests : IDisposable
{
    private static string CardFile(string name) => Path.Combine(AppContext.BaseDirectory, "cards", name);

    private readonly ReaderStandIn standIn = new(null, $"/tmp/twn4-usbdrv-{Guid.NewGuid():N}");
    private readonly List<string> frames = [];
    private readonly TaskCompletionSource<object> result = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int tagReads;

    public CardReaderTests()
    {
        standIn.FrameAnswered += (frame, _) => { lock (frames) frames.Add(frame); };
        standIn.Start();
    }

    private CardReader Reader(string? card, CardReaderSettings? settings = null, SecuredCardSettings? cardSettings = null)
    {
        standIn.Card = card == null ? null : Card.Load(CardFile(card + ".json"));
        var reader = new CardReader(standIn.PortPath)
        {
            Settings = settings ?? new Settings().CardReaderSettings,
            CardSettings = cardSettings,
            ReadTimeout = 1,
        };
        reader.TagRead += (_, tag) => { Interlocked.Increment(ref tagReads); result.TrySetResult(tag); };
        reader.TagReadError += (_, error) => result.TrySetResult(error);
        reader.SecuredTagUidRead += (_, tag) => result.TrySetResult(tag);
        return reader;
    }

    private async Task<object> Read(CardReader reader)
    {
        Assert.True(reader.StartReadingTags());
        return await result.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task APlainCardIsReadOnceWithABeepAndTheLedsOff()
    {
        using var reader = Reader("hid-prox-26");
        var tag = (TagInfo)await Read(reader);
        Assert.Equal("75C5C3", tag.AuthId);
        await Task.Delay(700);
        Assert.Equal(1, tagReads);
        lock (frames)
        {
            var beep = frames.IndexOf("0407400908C8000000");
            Assert.True(beep > 0);
            Assert.Equal(["040302", "040301"], frames.Skip(beep + 1).Take(2));
        }
        reader.StopReadingTags();
    }

    [Fact]
    public async Task NoCardUntilTheTimeoutIsATimeoutError()
    {
        using var reader = Reader(null);
        Assert.Equal(Json.Error.TimeoutError, ((TagInfoError)await Read(reader)).Error);
    }

    [Fact]
    public async Task StopReadingTagsEndsTheSearchWithoutAnEvent()
    {
        using var reader = Reader(null);
        Assert.True(reader.StartReadingTags());
        reader.StopReadingTags();
        await Task.Delay(1600);
        Assert.False(result.Task.IsCompleted);
    }

    [Fact]
    public async Task TheOlderTwn4DeviceDropsAPartReplyThatCameTooLate()
    {
        var port = $"/tmp/twn4-late-{Guid.NewGuid():N}";
        using var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={port} STDIO")
            { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        while (!File.Exists(port)) await Task.Delay(20);
        using var device = new Older.Twn4Device(port);
        device.Open();
        await Assert.ThrowsAsync<TaskCanceledException>(() => device.Send("050080", 200));
        socat.StandardInput.Write("00");
        socat.StandardInput.Flush();
        await Task.Delay(500); // the late part reaches the device's buffer
        var next = device.Send("050080", 1000);
        socat.StandardInput.Write("0000\r");
        socat.StandardInput.Flush();
        Assert.Equal("0000", await next);
        socat.Kill();
    }

    [Fact]
    public void TheOlderTagInfoKnowsIso15693AndLegic()
    {
        Assert.Equal(Older.TagType.TAGID_TYPE_ISO15693, new Older.TagInfo(new Older.SimpleProtocolResult("0001821803112233")).TagType);
        Assert.Equal("332211", new Older.TagInfo(new Older.SimpleProtocolResult("0001831803112233")).AuthId);
    }

    [Fact]
    public void APortThatCannotOpenIsNoDevice()
    {
        using var reader = new CardReader("/tmp/no-such-twn4");
        TagInfoError? error = null;
        reader.TagReadError += (_, e) => error = e;
        Assert.False(reader.StartReadingTags());
        Assert.Equal(Json.Error.NoDevice, error!.Error);
    }

    [Theory]
    [InlineData("hid-prox-26", false, true, true)]
    [InlineData("mifare-7byte", true, false, true)]
    [InlineData("iclass-pac", true, false, false)]
    [InlineData("desfire-ev2-secure", true, true, true)] // random ID, and no secure card settings
    public async Task CardsThatAreSwitchedOffOrRandomAreNotReported(string card, bool lf, bool hf, bool iClassSe)
    {
        var settings = new CardReaderSettings { CardType125kHz = lf, CardType13MHz = hf, IClassSESupport = iClassSe };
        using var reader = Reader(card, settings);
        Assert.Equal(Json.Error.TimeoutError, ((TagInfoError)await Read(reader)).Error);
    }

    [Fact]
    public async Task AnIClassSeCardIsReportedWithoutHighFrequencyCards()
    {
        var settings = new CardReaderSettings { CardType125kHz = false, CardType13MHz = false };
        using var reader = Reader("iclass-pac", settings);
        Assert.Equal("C83039", ((TagInfo)await Read(reader)).AuthId);
    }

    private static async Task<(SecuredCardSettings, SecureCardsReadKeys)> SecureCard()
    {
        var keys = await InstallationKeysExport.LoadInstallationKeys(CardFile("desfire-ev2-secure.keys"), "sample-password");
        return (new SecuredCardSettings
        {
            App = new AppKeys { ApplicationId = DesfireHelper.BytesToAid(keys.Picard!.Aid!), AppAuthKey = keys.Picard.AuthKey! }
        }, keys);
    }

    [Fact]
    public async Task ASecureCardGivesItsUidThenItsCredential()
    {
        var (cardSettings, keys) = await SecureCard();
        using var reader = Reader("desfire-ev2-secure", cardSettings: cardSettings);
        var secured = (SecuredTagInfo)await Read(reader);
        Assert.Equal(Convert.FromHexString("04782E21801D80"), secured.SecuredUid);

        var credential = new TaskCompletionSource<CredentialTagInfo>();
        reader.CredentialRead += (_, c) => credential.TrySetResult(c);
        reader.ReadSecureCredential(PiccKeyGenerator.GenerateReadKey(
            new InstallationKeys { AppReadKey = keys.Picard!.ReadKey }, secured.SecuredUid, cardSettings.App.ApplicationId));
        var read = await credential.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(secured.SecuredUid, read.Uid);
        Assert.Equal(Credential.EncryptedSize, read.CredentialData.Length);
        var decoded = new CredentialDecoder(keys.Picard.DecipherKey!, Alrimex.Rfid.Common.SignatureKeyPair.ParseRawPublicKey(keys.Picard.VerificationKey!))
            .Decode(read.CredentialData, read.Uid, FileNumbers.CredentialFile);
        Assert.Equal(Convert.FromHexString("00C0FFEE42"), decoded.Data);
    }

    [Fact]
    public async Task AWrongReadKeyIsASearchTagError()
    {
        var (cardSettings, _) = await SecureCard();
        using var reader = Reader("desfire-ev2-secure", cardSettings: cardSettings);
        await Read(reader);
        var error = new TaskCompletionSource<TagInfoError>();
        reader.TagReadError += (_, e) => error.TrySetResult(e);
        reader.ReadSecureCredential(new byte[16]);
        Assert.Equal(Json.Error.SearchTagError, (await error.Task.WaitAsync(TimeSpan.FromSeconds(10))).Error);
    }

    [Fact]
    public async Task FirmwareCheckComparesTheNewestFileWithTheReader()
    {
        Assert.False(Directory.Exists("twn4"));
        using (var reader = Reader(null))
        {
            Assert.True(await reader.CheckVersion());
        }

        Directory.CreateDirectory("twn4");
        File.WriteAllText("twn4/TWN4_4.20.bix", "");
        try
        {
            using var reader = Reader(null);
            Assert.False(await reader.CheckVersion());
        }
        finally
        {
            Directory.Delete("twn4", true);
        }
    }

    public void Dispose() => standIn.Dispose();
}
