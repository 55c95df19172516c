/*
 * Loads the server certificate from ServerSSL.pfx in the entry assembly's folder and, on Check,
 * warns the user in message boxes when it expires within a week or its chain does not build
 * cleanly. Loading runs in the constructor, so a missing file or a failing load surfaces as an
 * exception from construction.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using NLog;
using Usbdrv.Properties;

namespace Usbdrv.Utils;

class ServerCertificate
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    public X509Certificate2 Certificate { get; private set; }

    public ServerCertificate()
    {
        Load();
    }

    private void Load()
    {
        var path = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "ServerSSL.pfx");

        // The PFX password is kept Base64-encoded and turned into ASCII text before use.
        var password = Encoding.ASCII.GetString(Convert.FromBase64String(
            "c1RxbWBkMWBDMDAxMmJrUXRSTG43dmpYMjRwYmAzVlFXRGh2c3VHelN3RDdhQWUuV2ZwUURxViUlOUhLJHUjQWtiWVM0PXhgbWBbZic4KVU1d0Bhflw8"));

        Certificate = new X509Certificate2(path, password);
    }

    public void Check()
    {
        CheckExpiration();
        CheckChain();
    }

    private void CheckExpiration()
    {
        double daysBeforeExpire = (Certificate.NotAfter - DateTime.Now).TotalDays;

        // Only a certificate that has not expired yet but has under seven days left shows the
        // notice: 3.5 days left shows it, while 10 days, or an expired one with negative days,
        // shows nothing.
        if (daysBeforeExpire < 7 && daysBeforeExpire > 0)
        {
            logger.Debug("Certificate will expire in {0} days", daysBeforeExpire);

            MessageBox.Show(
                string.Format(Resources.Message_CertificateWillExpire, "BRILEVIO® USB Driver", Certificate.NotAfter),
                "BRILEVIO® USB Driver", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void CheckChain()
    {
        var chain = new X509Chain();

        // Revocation is not checked; Build's return value is ignored, and any ChainStatus entry at
        // all raises the warning, with one "- [Status] info" line per entry.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

        chain.Build(Certificate);

        if (chain.ChainStatus.Any())
        {
            if (logger.IsWarnEnabled)
            {
                foreach (var s in chain.ChainStatus)
                {
                    logger.Warn($"Certificate chain issue: {s.Status} ({s.StatusInformation.Trim()})");
                }
            }

            var message = string.Join("\n", chain.ChainStatus.Select(s => $"- [{s.Status}] {s.StatusInformation.Trim()}"));

            MessageBox.Show(string.Format(Resources.Message_CertificateInvalidChain, "BRILEVIO® USB Driver", message),
                "BRILEVIO® USB Driver", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
