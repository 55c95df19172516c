/*
 * Probes for a fingerprint reader by starting the fingerprint engine once; on a zero result it
 * records the reader's name and shuts the engine down again. Exceptions are logged, and null
 * rather than an empty list comes back when nothing was found, so callers must check for null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Usbdrv
{
    public class BioReaderFactory
    {
        public static IEnumerable<string> GetDevices()
        {
            List<string> devices = new List<string>();

            try
            {
                var device = new ZKFPEngXControl.ZKFPEngXClass();

                if (device.InitEngine() == 0)
                {
                    devices.Add(device.ProduceName);

                    device.EndEngine();
                }
            }
            catch (Exception ex)
            {
                EventLogger.WriteError(ex.ToString());
            }

            if (!devices.Any())
                return null;

            return devices;
        }
    }
}
