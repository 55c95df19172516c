/*
 * Builds the reader request that creates a standard data file. The constructor keeps the file
 * number, communication settings, access rights and size. GetParameters yields them as hex text
 * after the crypto environment and a fixed file type.
 */
using Alrimex.Rfid.Twn4.Utils;
using System.Collections.Generic;

namespace Alrimex.Rfid.Twn4.Data;

internal class CreateDataFileRequest : SimpleProtocolRequest
{
    /// <summary>
    /// Standard data file.
    /// </summary>
    private const string StandardDataFileType = "00";

    private readonly byte fileNumber;
    private readonly DesfireCommunicationSettings communicationSettings;
    private readonly DesfireFileAccessRights accessRights;
    private readonly uint size;

    /// <summary>
    /// Builds command "0F10": file number, file type, communication settings, access rights, size.
    /// </summary>
    public CreateDataFileRequest(byte fileNumber, DesfireCommunicationSettings communicationSettings, DesfireFileAccessRights accessRights, uint size) : base("0F10")
    {
        this.fileNumber = fileNumber;
        this.communicationSettings = communicationSettings;
        this.accessRights = accessRights;
        this.size = size;
    }

    protected override IEnumerable<string> GetParameters()
    {
        // The order of these yields is the order of the request's parameters, so moving a line
        // changes which field the reader takes where.
        yield return DesfireReader.DefaultCryptoEnv;
        yield return Twn4Convertor.ToTwn4Byte(fileNumber);
        // The file type is always this constant, whatever the caller passes in.
        yield return StandardDataFileType;
        yield return Twn4Convertor.ToTwn4Hex(communicationSettings);
        yield return accessRights.ToTwn4Hex();
        yield return Twn4Convertor.ToTwn4UInt32(size);
    }
}
