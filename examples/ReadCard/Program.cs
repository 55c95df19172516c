// Reads one card with a TWN4 reader: its type, AuthId and random-ID flag and, given a key file, the
// credential of a secure card.
using Alrimex.Rfid.Common;
using Alrimex.Rfid.Common.Desfire;
using Alrimex.Rfid.Common.Helpers;
using Alrimex.Rfid.Common.Picard;
using Alrimex.Rfid.Encryption;
using Alrimex.Rfid.Encryption.Algorithms;
using Alrimex.Rfid.Twn4;
using Alrimex.Rfid.Twn4.Picard;

// One argument reads only the card's identity, and three also read the secure credential with the
// key file and its password. Any other count prints usage and exits with 2.
if (args.Length != 1 && args.Length != 3)
{
    Console.Error.WriteLine("usage: ReadCard <port> [<key file> <password>]");
    return 2;
}

var device = new Twn4Device(args[0]);
device.Open();
var reader = new Twn4Reader(device, NeverDryRun.Never);
await reader.SetupReader(new ReaderConfiguration(true, true, true, true, true));

TagInfo? tag = null;
// Polls the reader for up to five seconds, stopping at the first tag; tag stays null if the time
// runs out.
for (var until = DateTime.Now.AddSeconds(5); tag == null && DateTime.Now < until;)
{
    tag = await reader.ReadTag();
}
if (tag == null)
{
    Console.Error.WriteLine("No card found");
    return 1;
}
Console.WriteLine($"Type: {tag.TagType}");
Console.WriteLine($"AuthId: {tag.AuthId}");
Console.WriteLine($"Random ID: {tag.IsRandom}");

if (args.Length == 3)
{
    if (!tag.CanBePicard)
    {
        Console.Error.WriteLine("The card is no secure card");
        return 1;
    }

    SecureCardsReadKeys keys;
    try
    {
        keys = await InstallationKeysExport.LoadInstallationKeys(args[1], args[2]);
    }
    catch (DecryptException ex)
    {
        Console.Error.WriteLine(ex.Message);
        return 1;
    }
    uint aid = DesfireHelper.BytesToAid(keys.Picard!.Aid!);
    var manager = new ReaderManager(reader.Desfire);
    // The UID read after authentication is used below both to derive the read key and to decode
    // the credential.
    var uid = await manager.ReadUid(tag, new AppKeys { ApplicationId = aid, AppAuthKey = keys.Picard.AuthKey! });
    if (uid == null)
    {
        Console.Error.WriteLine("The card refused the authentication key");
        return 1;
    }
    Console.WriteLine($"Secure UID: {uid.ToHexString()}");

    // Failures that ReadCredentialData reports as InvalidOperationException end with exit code 1;
    // other exceptions are not caught here.
    try
    {
        // The read key is derived from the installation read key together with this card's UID and
        // the application id.
        var readKey = PiccKeyGenerator.GenerateReadKey(new InstallationKeys { AppReadKey = keys.Picard.ReadKey }, uid, aid);
        var content = await manager.ReadCredentialData(aid, readKey);
        var credential = new CredentialDecoder(keys.Picard.DecipherKey!, SignatureKeyPair.ParseRawPublicKey(keys.Picard.VerificationKey!))
            .Decode(content, uid, FileNumbers.CredentialFile);
        Console.WriteLine($"Credential type: {credential.Type}");
        Console.WriteLine($"Credential data: {credential.Data.ToHexString()}");
        // The as-cast gives null for a credential that is not an EncryptedCredential, and the line
        // then prints an empty value.
        Console.WriteLine($"Signature valid: {(credential as EncryptedCredential)?.IsSignatureValid}");
    }
    catch (InvalidOperationException ex)
    {
        Console.Error.WriteLine(ex.Message);
        return 1;
    }
}
return 0;
