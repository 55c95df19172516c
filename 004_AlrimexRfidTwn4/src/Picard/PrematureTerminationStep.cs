/*
 * Stopping points listed in sequence order; Never, value 0, is what an unset field of this type
 * holds.
 */
namespace Alrimex.Rfid.Twn4.Picard;

/// <summary>
/// used for testing
/// </summary>
public enum PrematureTerminationStep
{
    Never = 0,
    AfterPiccMasterKeyChanged,
    AfterPiccMasterKeySettingsChanged,
    AfterRandomIdEnabled,
    AfterApplicationCreated,
    AfterAppMasterKeySet,
    AfterAppReadKeySet,
    AfterAppAuthKeySet,
    AfterCredentialFileCreated
}
