/*
 * Shared contracts: IReader exposes its device, and IDevice adds no members of its own to the base
 * device interface.
 */
namespace Usbdrv
{
    public interface IReader
    {
        Alrimex.Rfid.Common.IDevice Device { get; }
    }

    public interface IDevice : Alrimex.Rfid.Common.IDevice
    {
    }
}
