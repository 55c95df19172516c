namespace Alrimex.Rfid.Twn4.Picard;

/// <summary>
/// Chooses how much of the card setup changes the card.
/// </summary>
public enum PiccSetupMode
{
    /// <summary>
    /// Setup card with new master key, new app and new keys. Card master key must be unknown or default.
    /// </summary>
    Dedicated,

    /// <summary>
    /// Setup card with existing master key with new app and new keys.
    /// </summary>
    Shared,

    /// <summary>
    /// Setup card for other system, no change is done.
    /// </summary>
    Custom
}
