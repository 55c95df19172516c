/*
 * Readers that can also report whether their firmware is current, on top of IReader.
 */
namespace Usbdrv;

public interface IUpgradableReader : IReader
{
    bool HasUpToDateFirmware { get; }
}
