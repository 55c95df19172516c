/*
 * Wraps one BLED112Device behind the reader interfaces. InitDevice builds the device from a found
 * port, and every other member forwards to it, so InitDevice must run first. CheckFirmware sets a
 * flag by comparing the firmware version read from the adapter with BLED112Device.FirmwareVersion,
 * and SetDFUMode reports whether the update reset went through.
 */
using Alrimex.Rfid.Twn4.Utils;

namespace Usbdrv
{
    public class BluetoothReader : ViewModelBase, IUpgradableReader
    {
        private BLED112Device _device;

        private bool _hasUpToDateFirmware;

        public BluetoothReader()
        {
            
        }

        #region Public methods
        public void InitDevice(UsbUtils.Device device)
        {
            _device = new BLED112Device(device.Name, device.Port);
        }
        #endregion

        #region Public properties
        public BLED112Device Device { get { return _device; } }
        /// <summary>
        /// Explicit implementation, so IReader callers get the same instance typed as the common
        /// IDevice.
        /// </summary>
        Alrimex.Rfid.Common.IDevice IReader.Device => _device;
        #endregion

        #region Public methods
        public bool StartAdvertising()
        {
            return _device.StartAdvertising();
        }

        public bool StopAdvertising()
        {
            return _device.StopAdvertising();
        }

        public void CancelPairing()
        {
            _device.CancelPairing();
        }

        public void Close()
        {
            _device.Close();
        }

        public void Restart()
        {
            _device.Restart();
        }

        public void StartPairing(CredentialsStorage credStorage)
        {
            _device.StartPairing(credStorage);
        }

        public bool IsActive
        {
            get { return _device.IsActive; }
        }

        public bool HasUpToDateFirmware
        {
            get { return _hasUpToDateFirmware; }
            set { _hasUpToDateFirmware = value; }
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// The flag is set true only on an exact match and false when the read throws; a different
        /// version leaves it unchanged.
        /// </summary>
        internal void CheckFirmware()
        {
            try
            {
                var version = _device.GetFirmwareVersion();
                if (version == BLED112Device.FirmwareVersion)
                    _hasUpToDateFirmware = true;
            }
            catch
            {
                _hasUpToDateFirmware = false;
            }
        }

        /// <summary>
        /// Returns false if opening the port or the reset throws.
        /// </summary>
        internal bool SetDFUMode()
        {
            try
            {
                _device.SetDFUMode();
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion
    }
}
