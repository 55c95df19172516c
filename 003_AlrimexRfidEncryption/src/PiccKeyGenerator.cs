/*
 * Builds per-card key sets from installation keys. PiccMasterKey and AppAuthKey are copied
 * unchanged, while the read and app master keys are diversified with the card uid and application
 * id.
 */
using Alrimex.Rfid.Common.Picard;
using Alrimex.Rfid.Encryption.Algorithms;

namespace Alrimex.Rfid.Encryption
{
    public static class PiccKeyGenerator
    {
        public static PiccKeys Generate(InstallationKeys installationKeys, byte[] uid, uint aid)
        {
            return new PiccKeys
            {
                Uid = uid,
                PiccMasterKey = installationKeys.PiccKey,
                AppAuthKey = installationKeys.AppAuthenticationKey,
                DiversifiedAppReadKey =
                    SymmetricKeyDiversifier.Diversification(installationKeys.AppReadKey, uid, aid, null),
                DiversifiedAppMasterKey =
                    SymmetricKeyDiversifier.Diversification(installationKeys.AppMasterKey, uid, aid, null),
            };
        }

        /// <summary>
        /// Uses the same diversification call as Generate, so the result equals that set's
        /// DiversifiedAppReadKey.
        /// </summary>
        public static byte[] GenerateReadKey(InstallationKeys installationKeys, byte[] uid, uint aid)
        {
            return SymmetricKeyDiversifier.Diversification(installationKeys.AppReadKey, uid, aid, null);
        }
    }
}
