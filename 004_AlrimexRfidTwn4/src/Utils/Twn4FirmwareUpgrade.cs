/*
 * Flashes firmware to a TWN4 over USB by running an external flash utility and waiting for it to
 * exit. Its stdout and stderr lines are logged at trace level as they arrive. The run succeeds
 * only when the exit code is 0. If the utility does not exit within the time limit, its process
 * tree is killed and a failure result is returned.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Alrimex.Rfid.Twn4.Utils
{
    public class Twn4FirmwareUpgrade
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public class UpgradeResult
        {
            public bool IsSuccess { get; set; }
            public string Detail { get; set; }

            public UpgradeResult(bool isSuccess, string detail)
            {
                IsSuccess = isSuccess;
                Detail = detail;
            }
        }
        /// <summary>
        /// This is a relative path, so it is resolved from the current working directory when the
        /// process starts.
        /// </summary>
        private const string FlashUtility = "twn4\\flash.exe";
        /// <summary>
        /// This limit is in seconds and becomes the cancellation delay of the wait.
        /// </summary>
        private const int ProcessTimeout = 180;

        public async Task<UpgradeResult> UpgradeFw(string fwPath)
        {
            using var process = new Process();

            try
            {
                // The path is wrapped in quotes so that a firmware path containing spaces stays a
                // single argument.
                string arguments = $"USB \"{fwPath}\"";
                logger.Trace(
                    $"Executing upgrade process '{FlashUtility}', with arguments: '{arguments}'");

                process.StartInfo = new ProcessStartInfo(FlashUtility, arguments)
                {
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                process.OutputDataReceived += ProcessOnOutputDataReceived;
                process.ErrorDataReceived += ProcessOnErrorDataReceived;

                process.Start();
                // The asynchronous line reads must start after Start, and they feed the two
                // handlers attached above.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                var tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(ProcessTimeout));
                // When the 180-second token fires, the wait is cancelled and the result comes from
                // the catch below and not from the exit code.
                await process.WaitForExitAsync(tokenSource.Token);

                logger.Trace($"Process exited (exit code: {process.ExitCode})");

                bool success = process.ExitCode == 0;
                return new UpgradeResult(success, success ? "Upgrade was successful." : $"Upgrade failed (result code {process.ExitCode}).");
            }
            catch (TaskCanceledException ex)
            {
                logger.Error(ex, "Update process failed");

                try
                {
                    logger.Trace("Upgrade timeout. Killing process.");
                    // The whole process tree is killed on timeout. A failure while killing is only
                    // logged, and the timeout result is still returned.
                    process?.Kill(entireProcessTree: true);
                }
                catch (Exception ex2)
                {
                    logger.Warn(ex2, "Try to kill ext. proccess after timeout failed.");
                }
                return new UpgradeResult(false, "Upgrade failed (error " + ex.Message + ").");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Update process failed");
                // Any other failure, such as the utility not being found when Start runs, is
                // turned into a failed result and not rethrown.
                return new UpgradeResult(false, "Upgrade failed (error " + ex.Message + ").");
            }

        }

        void ProcessOnErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Blank lines are skipped; the end of the stream arrives as null Data and is also
            // ignored here.
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                logger.Trace("Error line received: " + e.Data);
            }
        }

        void ProcessOnOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                logger.Trace("Output line received: " + e.Data);
            }
        }
    }
}
