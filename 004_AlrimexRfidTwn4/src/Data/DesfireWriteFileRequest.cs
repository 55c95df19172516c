/*
 * Builds a write-file request carrying the file number, a 16-bit offset, the data bytes and the
 * communication mode.
 */
using Alrimex.Rfid.Twn4.Utils;
using System.Collections.Generic;

namespace Alrimex.Rfid.Twn4.Data;

internal class DesfireWriteFileRequest : SimpleProtocolRequest
{
    private readonly byte fileNumber;
    private readonly ushort offset;
    /// <summary>
    /// Kept by reference and read only when parameters are produced, so changes made to the array
    /// before ToTwn4Hex are sent.
    /// </summary>
    private readonly byte[] data;
    private readonly DesfireCommunicationSettings communicationSettings;

    /// <summary>
    /// Unlike the read request, the length comes from the data array rather than from a byte field.
    /// </summary>
    public DesfireWriteFileRequest(byte fileNumber, ushort offset, byte[] data, DesfireCommunicationSettings communicationSettings) : base("0F09")
    {
        this.fileNumber = fileNumber;
        this.offset = offset;
        this.data = data;
        this.communicationSettings = communicationSettings;
    }

    protected override IEnumerable<string> GetParameters()
    {
        yield return DesfireReader.DefaultCryptoEnv;
        yield return Twn4Convertor.ToTwn4Byte(fileNumber);
        yield return Twn4Convertor.ToTwn4Hex(offset);
        yield return Twn4Convertor.ToTwn4HexVariableArray(data);
        yield return Twn4Convertor.ToTwn4Hex(communicationSettings);
    }
}
