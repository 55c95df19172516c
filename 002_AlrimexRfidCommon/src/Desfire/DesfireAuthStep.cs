namespace Alrimex.Rfid.Common.Desfire;

/// <summary>
/// Key numbers of the application keys used by the authentication steps.
/// </summary>
public static class DesfireAuthStep
{
    /// <summary>
    /// The application authentication key.
    /// </summary>
    public const int DesfireAuthStepKey2 = 2;
}
