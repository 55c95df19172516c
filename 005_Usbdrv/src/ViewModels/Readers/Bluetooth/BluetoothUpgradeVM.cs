/*
 * Upgrades Bluetooth dongles one at a time on a thread-pool thread. StartUpgrade queues the
 * readers whose firmware is out of date; UpgradeNow takes one, switches it to DFU mode, waits for
 * the DFU device, runs the external dfutool to flash it, waits for the dongle to return, shows a
 * per-device result for five seconds and then calls itself for the next. When the queue is empty,
 * Finished reports one overall result over every reader passed in, including those that never
 * needed an upgrade.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Alrimex.Rfid.Twn4.Utils;
using NLog;

namespace Usbdrv.ViewModels.Readers.Bluetooth;

[SuppressMessage("ReSharper", "UnusedMember.Local")]
internal class BluetoothUpgradeRequest : IUpgradeRequest
{
    public BluetoothUpgradeRequest()
    {
    }
}

public class BluetoothUpgradeVM : UpgradeVM
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    private Queue<BluetoothReader> _upgradeQueue;
    private List<BluetoothReader> _readers;

    /// <summary>
    /// Readers taken from the queue so far; together with the remaining count it gives the "n of m"
    /// in the progress message.
    /// </summary>
    private int counter;

    public override string Name => "USB Bluetooth dongle";

    public override string Introduction => "Your " + Name + " needs to be upgraded to ensure correct functioning." +
                                           "\n\nPlease do not unplug the device.";

    public BluetoothUpgradeVM(List<BluetoothReader> readers)
    {
        _upgradeQueue = new Queue<BluetoothReader>();
        _readers = readers;
    }

    public override void StartUpgrade()
    {
        foreach (BluetoothReader reader in _readers.Where(x => x.HasUpToDateFirmware == false))
        {
            _upgradeQueue.Enqueue(reader);
        }

        // Runs the whole sequence off the caller's thread, so StartUpgrade returns at once.
        ThreadPool.QueueUserWorkItem(UpgradeNow);
    }

    private void UpgradeNow(object state)
    {
        if (_upgradeQueue.Any() == false)
        {
            Finished(_readers);

            return;
        }

        Upgrading = true;

        BluetoothReader reader = _upgradeQueue.Dequeue();
        counter++;

        // Example: three queued readers give "1 of 3" first (counter 1, two left), then "2 of 3"
        // and "3 of 3".
        UpgradingMessage = string.Format("Upgrading {0} ({1} of {2}).", reader.Device.Name, counter, counter + _upgradeQueue.Count);
        ProgressIsIndeterminate = true;
        ProgressMaxVal = 0;

        // DFU mode isn't sent on the first arival - so try to enter DFU mode firstly, don't even check the firmware version

        // sets device to DFU mode
        bool deviceSwitchedToDFUMode = false;
        if (reader.SetDFUMode())
        {
            deviceSwitchedToDFUMode = true;
        }

        // waits for full switch
        bool newDeviceReady = false;
        DateTime start = DateTime.Now;

        // Polls every 100 ms until the USB device list comes back non-null, giving up once the
        // elapsed span's Seconds part passes 10, about eleven seconds.
        if (deviceSwitchedToDFUMode)
        {
            do
            {
                Thread.Sleep(100);

                if (BluetoothReaderFactory.GetUSBDevices() != null)
                {
                    newDeviceReady = true;
                    break;
                }

                TimeSpan span = DateTime.Now.Subtract(start);
                if (span.Seconds > 10) break;
            } while (true);
        }

        // Flashing happens only when DFU mode was entered and the device appeared; otherwise the
        // result below reflects the firmware state as it already was.
        if (newDeviceReady)
        {
            // loads and flashes firmware
            using Process process = new Process();
            // The tool path is relative to the working directory; the window is hidden and the
            // call blocks until the tool exits, and its exit code is not consulted.
            process.StartInfo = new ProcessStartInfo("dfu\\dfutool", "2458:0xfffe dfu\\fw.hex");
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.UseShellExecute = false;
            process.Start();
            process.WaitForExit();

            // waits for full switch
            start = DateTime.Now;

            do
            {
                Thread.Sleep(100);

                var readers = BluetoothReaderFactory.GetDevices();
                if (readers != null)
                {
                    // The dongle counts as back when a device with the same name is listed; if
                    // none appears before the time limit, CheckFirmware is not called.
                    var matchingDevice = readers.FirstOrDefault(x => x.Name == reader.Device.Name);
                    if (matchingDevice != null)
                    {
                        reader.CheckFirmware();
                        break;
                    }
                }

                TimeSpan span = DateTime.Now.Subtract(start);
                if (span.Seconds > 10) break;
            } while (true);

            ProgressIsIndeterminate = false;
            ProgressMaxVal = 1;
        }

        //upgrade of current device is done here so show message, wait and upgrade another (or finish)
        if (reader.HasUpToDateFirmware)
        {
            FinalMessage = string.Format("Upgrade of {0} was successful.", reader.Device.Name);
        }
        else
        {
            FinalMessage = string.Format("Upgrade of {0} failed.", reader.Device.Name);
        }

        // Keeps the per-device message on screen for five seconds before clearing it and moving
        // on.
        Thread.Sleep(5000);

        FinalMessage = null;
        Upgrading = false;

        // Each recursive call handles the next queued reader, so the call depth grows by one per
        // reader.
        UpgradeNow(null);
    }

    private void Finished(List<BluetoothReader> readers)
    {
        // All over an empty list is true, so with no readers the result is success with the plural
        // message.
        bool success = readers.All(x => x.HasUpToDateFirmware);
        string message = null;

        if (success)
        {
            if (readers == null || readers.Count() == 1)
            {
                message = "Device was upgraded successfuly.";
            }
            else
            {
                message =  "Devices were upgraded successfuly.";
            }
        }
        else
        {
            List<BluetoothReader> failed = readers.Where(x => x.HasUpToDateFirmware == false).ToList();

            // The failure text names each failed dongle, one per line.
            if (failed.Count == 1)
            {
                message =
                    $"Device upgrade failed.\n\nRemove the dongle and insert it back. Restart the driver and try it again." +
                    $"\n\n{failed.First().Device.Name}";
            }
            else
            {
                message =
                    $"Devices upgrade failed.\n\nRemove the dongle and insert it back. Restart the driver and try it again." +
                    $"\n\n{string.Join("\n", failed.Select(x => x.Device.Name))}";
            }
        }

        OnUpgradeFinished(success, message);
    }

}
