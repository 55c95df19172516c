using System;
using System.Diagnostics;
using NLog;

namespace Usbdrv
{
    /// <summary>
    /// Writes errors to the Windows application event log as well as to the log file.
    /// </summary>
    public static class EventLogger
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private const string Source = "Application";

        public static void WriteError(string message)
        {
            logger.Error(message);
            try
            {
                EventLog.WriteEntry(Source, message, EventLogEntryType.Error);
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "Unable to write to the event log");
            }
        }
    }
}
