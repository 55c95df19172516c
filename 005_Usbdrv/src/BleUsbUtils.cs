/*
 * Looks up WinUSB devices under one fixed interface GUID and reports whether any matches the given
 * VID and PID, giving callers a one-item list or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MadWizard.WinUSBNet;
using NLog;

namespace Usbdrv
{
    public class BleUsbUtils
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        internal static List<Device> GetUSBDevices(int vid, int pid)
        {
            var result = new List<Device>();
            try
            {
                // Only the first match counts, so at most one Device is added, and its Port and
                // Name stay unset.
                USBDeviceInfo info = USBDevice.GetDevices("{ffff24d6-3e16-4a9e-9782-5524a4b79bac}")
                    .FirstOrDefault(info => info.VID == vid && info.PID == pid);

                if (info != null)
                {
                    result.Add(new Device());
                }
            }
            catch (Exception e)
            {
                logger.Warn(e, $"Unable to get list of BLE USB devices (VID: {vid}, PID: {pid})");
            }

            // No match and a caught, logged failure both return null rather than an empty list, so
            // callers must check for null.
            if (!result.Any())
            {
                return null;
            }
            return result;
        }

        public class Device
        {
            public string Port { get; set; }
            public string Name { get; set; }
        }
    }
}
