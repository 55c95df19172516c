/*
 * Per-card key set of optional byte arrays: master key, UID, two diversified application keys and
 * an authentication key.
 */
namespace Alrimex.Rfid.Common.Picard;

public class PiccKeys
{
    public byte[]? PiccMasterKey { get; set; }

    public byte[]? Uid { get; set; }

    public byte[]? DiversifiedAppReadKey { get; set; }

    public byte[]? DiversifiedAppMasterKey { get; set; }

    public byte[]? AppAuthKey { get; set; }
}
