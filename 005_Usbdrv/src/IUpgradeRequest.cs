namespace Usbdrv
{
    /// <summary>
    /// Asks for a reader's firmware to be upgraded.
    /// </summary>
    public interface IUpgradeRequest
    {
    }
}
