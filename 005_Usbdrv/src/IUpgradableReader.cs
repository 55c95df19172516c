namespace Usbdrv;

public interface IUpgradabkeReader : IReader
{
    bool HasUpToDateFirmware { get; }
}
