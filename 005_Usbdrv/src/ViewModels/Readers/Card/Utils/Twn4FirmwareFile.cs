/*
 * Finds the newest TWN4 firmware file, named TWN4_<version>.bix, in a directory that defaults to
 * the relative path "twn4". It exposes that file's path and version, or null when none is found.
 * The scan runs once in the constructor, so files added later are not seen.
 */
using System;
using System.IO;
using System.Linq;
using NLog;

namespace Usbdrv.ViewModels.Readers.Card.Utils
{
    public class Twn4FirmwareFile
    {
        private const string FW_DIR_PATH = "twn4";
        private const string FW_FILE_PREFIX = "TWN4_";
        private const string FW_FILE_SUFIX = "bix";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        internal static readonly Version MinimalBootloaderVersion = new Version(1, 4);

        private readonly FwFile latestFw;

        public bool IsAvailable => latestFw != null;

        public string FwPath => latestFw?.Path;

        public Version AvailableVersion => latestFw?.Version;

        public Twn4FirmwareFile(string path = FW_DIR_PATH)
        {
            // Versions are compared numerically, so 1.10 ranks above 1.9.
            latestFw = FindNewestFw(path);

            logger.Debug(latestFw != null
                ? $"Newest TWN4 FW file available to update: {latestFw.Version}"
                : "No FW for TWN4 reader found");
        }

        private static FwFile FindNewestFw(string path)
        {
            try
            {
                // A file whose name after the prefix is not a valid Version is skipped.
                return Directory.EnumerateFiles(path, FW_FILE_PREFIX + "*." + FW_FILE_SUFIX)
                    .Select(ParseFileName).Where(x => x != null)
                    .OrderByDescending(x => x.Version).FirstOrDefault();
            }
            catch (Exception e)
            {
                // A missing or unreadable directory is logged at Trace level only and treated as
                // no firmware.
                logger.Trace(e, "Unable to find any TWN4 FW file");
                return null;
            }
        }

        /// <summary>
        /// For example, TWN4_1.2.3.bix parses to version 1.2.3; a name without a version gives null.
        /// </summary>
        private static FwFile ParseFileName(string path)
        {
            // Version.TryParse needs two to four numeric parts, so a name such as TWN4_7.bix is
            // skipped.
            var versionStr = Path.GetFileNameWithoutExtension(path).Substring(FW_FILE_PREFIX.Length);
            if (!Version.TryParse(versionStr, out var version))
            {
                return null;
            }
            return new FwFile()
            {
                Path = path,
                Version = version,
            };
        }

        private class FwFile
        {
            public string Path;
            public System.Version Version;
        }
    }
}
