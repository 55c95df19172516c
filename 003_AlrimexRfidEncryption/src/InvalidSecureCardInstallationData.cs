/*
 * Signals installation key data that fails parsing or validation, wrapping the cause.
 */
namespace Alrimex.Rfid.Encryption
{
    public class InvalidSecureCardInstallationData : Exception
    {
        public InvalidSecureCardInstallationData(string msg, Exception inner) : base(msg, inner)
        {
        }
    }
}
