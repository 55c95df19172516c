namespace Alrimex.Rfid.Common;

/// <summary>
/// A Reader or terminal
/// </summary>
public interface IDevice
{
    /// <summary>
    /// Name of the Reader or terminal
    /// </summary>
    public string Name { get; }
}
