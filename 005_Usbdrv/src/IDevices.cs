namespace Usbdrv
{
    /// <summary>
    /// Minimal common shape: a reader exposes its device, and a device exposes its name.
    /// </summary>
    public interface IReader
    {
        IDevice Device { get; }
    }

    public interface IDevice
    {
        string Name { get; }
    }
}
