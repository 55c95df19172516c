/*
 * Wraps the fingerprint device for enrollment. StartEnroll starts a capture session on the
 * SilkDevice. Each quality report from the device becomes a JPEG live image stored in a shared
 * LiveImgJson, and listeners are told through EnrollEvent. FingerEvent notifications carry no
 * payload, so listeners read image and quality through AcqMessage, while the final EndEvent
 * carries the Base64 template or null. Device events reach this class only after an InitDevice
 * overload has subscribed to them, and OnDispose removes those subscriptions before releasing the
 * device.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using Newtonsoft.Json;
using ZKFPEngXControl;

namespace Usbdrv
{
    public class BioReader : ViewModelBase, IReader
    {
        /// <summary>
        /// Raised with FingerEvent and null after each capture, and with EndEvent when enrollment
        /// ends; FingerEvent notifications arrive on a thread-pool thread because SilkDevice queues
        /// them there.
        /// </summary>
        public event Action<BioEnrollEventType, object> EnrollEvent;

        private SilkDevice _device;
        private bool _firstEnroll = true;

        private int _lastIndex;

        /// <summary>
        /// State shared between the finger handler, which fills it, and AcqMessage and
        /// ClearAcqMessage, which read and reset it.
        /// </summary>
        private LiveImgJson _acqMessage;

        public BioReader()
        {
            _device = CreateDevice();

            _acqMessage = new LiveImgJson();
        }

        /// <summary>
        /// Serializes the current capture state on every read, so the JSON always reflects the
        /// latest finger event.
        /// </summary>
        public string AcqMessage => JsonConvert.SerializeObject(_acqMessage);

        public SilkDevice Device => _device;
        Alrimex.Rfid.Common.IDevice IReader.Device => _device;
        public bool IsActive => _device.IsActive;

        /// <summary>
        /// Subscribes to device events; until one of the InitDevice overloads runs, neither finger
        /// nor enrollment events are forwarded.
        /// </summary>
        public void InitDevice(BioReaderSettings settings)
        {
            RegisterEvents();
        }

        public void InitDevice(string name)
        {
            RegisterEvents();
        }


        public void StartEnroll()
        {
            _lastIndex = 0;
            _firstEnroll = true;

            _device.BeginEnroll();
        }

        public void CancelEnroll()
        {
            _device.CancelEnroll();
        }

        private void RegisterEvents()
        {
            _device.EnrollmentEvent += _device_EnrollmentEvent;
            _device.FingerEvent += _device_FingerEvent;
        }

        /// <summary>
        /// Both outcomes raise EndEvent. Failure passes null, and success passes the Base64
        /// template, which is itself null when the device gave no byte array, so listeners can tell
        /// success only by non-null data.
        /// </summary>
        private void _device_EnrollmentEvent(bool result, string data)
        {
            if (EnrollEvent != null)
            {
                if (result == true)
                {
                    EnrollEvent.Invoke(BioEnrollEventType.EndEvent, data);
                }
                else
                    EnrollEvent.Invoke(BioEnrollEventType.EndEvent, null);
            }
        }

        private void _device_FingerEvent(int quality)
        {
            _device.GetFingerIndex();
            ImgData img = _device.GetImageData();

            // A reported quality of 0 counts as a successful capture; the quality placed in the
            // message is read back from the device, not taken from the event argument.
            _acqMessage.Params.Success = quality == 0;
            _acqMessage.Params.Quality = _device.GetLastQuality();

            using (MemoryStream stream = new MemoryStream())
            {
                // img.Data must hold bytes GDI+ can decode as an image, otherwise construction
                // throws; the bitmap is re-encoded as JPEG and kept as Base64 for the JSON
                // message.
                using (Bitmap bmp = new Bitmap(new MemoryStream(img.Data)))
                {
                    bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);

                    byte[] bytes = stream.ToArray();

                    _acqMessage.Params.ImgData = Convert.ToBase64String(bytes);
                }
            }

            if (EnrollEvent != null)
            {
                EnrollEvent.Invoke(BioEnrollEventType.FingerEvent, null);
            }

            // CaptureId rises only for successful captures and only after listeners were notified,
            // so a handler reading AcqMessage during the event sees the old value; with CaptureId
            // 4, a good capture is reported as 4 and then becomes 5.
            if (quality == 0)
            {
                _acqMessage.Params.CaptureId += 1;
            }
        }

        private void UnregisterEvents()
        {
            _device.EnrollmentEvent -= _device_EnrollmentEvent;
            _device.FingerEvent -= _device_FingerEvent;
        }

        private SilkDevice CreateDevice()
        {
            return new SilkDevice(new ZKFPEngXControl.ZKFPEngXClass());
        }

        public void ClearAcqMessage()
        {
            _acqMessage.Params.Reset();
        }

        /// <summary>
        /// Unsubscribes before disposing the device, so no further device events are relayed
        /// through this object.
        /// </summary>
        protected override void OnDispose()
        {
            base.OnDispose();

            UnregisterEvents();

            if (_device != null)
            {
                _device.Dispose();
            }
        }
    }

    /// <summary>
    /// Kind of notification carried by EnrollEvent: FingerEvent per capture, EndEvent when the
    /// session finishes.
    /// </summary>
    public enum BioEnrollEventType
    {
        FingerEvent,
        EndEvent
    }
}
