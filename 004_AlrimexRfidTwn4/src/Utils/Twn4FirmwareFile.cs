/*
 * Finds the newest TWN4 firmware image in a local directory and decides whether a connected reader
 * should be updated to it. The constructor scans the directory once and keeps the highest parsed
 * version. IsUpdateAvailable then asks the reader for its version and returns one of three states.
 * It runs the checks in a fixed order: file present, version valid, bootloader new enough,
 * firmware older than the file.
 */
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

#nullable enable
namespace Alrimex.Rfid.Twn4.Utils
{
    public class Twn4FirmwareFile
    {
        private const string FW_DIR_PATH = "twn4";
        private const string FW_FILE_PREFIX = "TWN4_";
        private const string FW_FILE_SUFIX = "bix";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public static readonly Version MinimalBootloaderVersion = new Version(1, 4);

        private readonly FwFile? latestFw;
        public bool IsAvailable => (latestFw != null);
        public string? FwPath => latestFw?.Path;
        public Version? AvailableVersion => latestFw?.Version;

        public Twn4FirmwareFile(string path = FW_DIR_PATH)
        {
            // The scan runs only once, so files added later are not seen by this instance.
            this.latestFw = FindNewestFw(path);
            logger.Debug(latestFw != null ? $"Newest TWN4 FW file available to update: {latestFw.Version}" 
                                          : "No FW for TWN4 reader found");
        }

        private static FwFile? FindNewestFw(string path)
        {
            try
            {
                // A file whose name after the prefix is not a valid Version is skipped.
                return Directory.EnumerateFiles(path, $"{FW_FILE_PREFIX}*.{FW_FILE_SUFIX}")
                                .Select(ParseFileName)
                                .OfType<FwFile>()
                                .OrderByDescending(x => x.Version)
                                .FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Errors such as a missing directory are logged at trace level only and treated as
                // "no firmware file".
                logger.Trace(ex, "Unable to find any TWN4 FW file");
                return null;
            }
        }

        private static FwFile? ParseFileName(string path)
        {
            // The extension is removed first and then the prefix length is cut off, which leaves
            // just the version text.
            string versionStr = Path.GetFileNameWithoutExtension(path)
                                    .Substring(FW_FILE_PREFIX.Length);

            if (!Version.TryParse(versionStr, out var version))
            {
                return null;
            }
            return new FwFile()
            {
                Path = path,
                Version = version
            };
        }

        public async Task<FwResult> IsUpdateAvailable(Twn4Reader reader)
        {
            if (!this.IsAvailable)
            {
                return new FwResult(FwResult.UpdateFwState.NotAvailable, null);
            }

            var version = await reader.GetVersion();
            logger.Debug("FW Version of device {0}: {1}", reader.DeviceName, version);

            // GetVersion returns null on a failed reply.
            if (version == null || !version.IsValid)
            {
                logger.Debug("Version is not valid, no update available");
                return new FwResult(FwResult.UpdateFwState.NotAvailable, null);
            }

            // A bootloader below 1.4 is reported separately from "not available" so callers can
            // tell the two cases apart. The current version is still attached to the result.
            if (version.BootloaderVersion < MinimalBootloaderVersion)
            {
                logger.Debug("Bootloader version too old on device, unable to update");
                return new FwResult(FwResult.UpdateFwState.DeviceToOldForUpgrade, version);
            }

            // Version compares component by component, so a device version equal to or above the
            // file's version means no update.
            if (version.FirmwareVersion >= this.AvailableVersion)
            {
                logger.Debug("FW is upto date.");
                return new FwResult(FwResult.UpdateFwState.NotAvailable, version);
            }

            logger.Debug("Update FW avilable to version {0}", this.AvailableVersion);
            return new FwResult(FwResult.UpdateFwState.Available, version);
        }

        private class FwFile
        {
            /// <summary>
            /// Both fields are always set by ParseFileName when it returns a file.
            /// </summary>
            public string Path = null!;
            public Version Version = null!;
        }

        public class FwResult
        {
            public enum UpdateFwState
            {
                NotAvailable,
                Available,
                DeviceToOldForUpgrade
            }

            /// <summary>
            /// CurrentVersion is null when no file exists or the device version could not be read
            /// or parsed.
            /// </summary>
            public FwResult(UpdateFwState state, VersionString? currentVersion)
            {
                State = state;
                CurrentVersion = currentVersion;
            }

            public UpdateFwState State { get; set; }
            public VersionString? CurrentVersion { get; set; }
        }
    }
}
