/*
 * Builds a read-file request that names the file, a 16-bit offset, a byte length and the
 * communication mode.
 */
using Alrimex.Rfid.Twn4.Utils;
using System.Collections.Generic;

namespace Alrimex.Rfid.Twn4.Data;

internal class DesfireReadFileRequest : SimpleProtocolRequest
{
    private readonly byte fileNumber;
    private readonly ushort offset;
    /// <summary>
    /// A byte, so one request reads at most 255 bytes.
    /// </summary>
    private readonly byte length;
    private readonly DesfireCommunicationSettings communicationSettings;

    public DesfireReadFileRequest(byte fileNumber, ushort offset, byte length, DesfireCommunicationSettings communicationSettings) : base("0F08")
    {
        this.fileNumber = fileNumber;
        this.offset = offset;
        this.length = length;
        this.communicationSettings = communicationSettings;
    }

    /// <summary>
    /// Evaluated lazily, on each ToTwn4Hex call.
    /// </summary>
    protected override IEnumerable<string> GetParameters()
    {
        yield return DesfireReader.DefaultCryptoEnv;
        yield return Twn4Convertor.ToTwn4Byte(fileNumber);
        yield return Twn4Convertor.ToTwn4Hex(offset);
        yield return Twn4Convertor.ToTwn4Byte(length);
        yield return Twn4Convertor.ToTwn4Hex(communicationSettings);
    }
}
