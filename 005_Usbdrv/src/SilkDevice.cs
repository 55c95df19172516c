/*
 * Adapts the fingerprint engine COM object. The constructor starts the engine and registers this
 * object as its event sink, and BeginEnroll and CancelEnroll drive an enrollment session. While a
 * session runs, each OnFeatureInfo quality report is forwarded as FingerEvent on a thread-pool
 * thread. OnEnroll ends the session and raises EnrollmentEvent, and Dispose detaches the sink and
 * stops the engine.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace Usbdrv
{
    public class SilkDevice : IDevice, ZKFPEngXControl.IZKFPEngXEvents
    {
        public event Action<bool, string> EnrollmentEvent;
        public event Action<int> FingerEvent;

        ZKFPEngXControl.ZKFPEngX _device;
        /// <summary>
        /// Connection point and Advise cookie; Dispose needs both to detach this sink.
        /// </summary>
        IConnectionPoint _icp;
        int _icpCookie;
        /// <summary>
        /// Set by BeginEnroll and cleared by CancelEnroll and OnEnroll; gates the forwarding of
        /// quality reports.
        /// </summary>
        bool _isEnrolling;

        /// <summary>
        /// Off is 0 and On is 1, then Green 11, Red 12 and Beep 13 by implicit numbering.
        /// </summary>
        enum LedLight
        {
			Off = 0,
			On,
			Green = 11,
			Red,
			Beep
        }

        public SilkDevice(ZKFPEngXControl.ZKFPEngX device)
        {
            _device = device;

            var result = _device.InitEngine();

            // On a non-zero result the constructor stops early: no event sink is registered, so no
            // events are raised, and _icp stays null, which Dispose checks.
            if (result != 0)
            {
                // Error
                return;
            }

            _device.FPEngineVersion = "10";

            // COM event hookup: find the engine's connection point for the events interface by its
            // GUID, then Advise it with this object, which implements that interface.
            IConnectionPointContainer cpc = (IConnectionPointContainer)_device;
            Guid deviceEventGuid = typeof(ZKFPEngXControl.IZKFPEngXEvents).GUID;

            cpc.FindConnectionPoint(ref deviceEventGuid, out _icp);
            _icp.Advise(this, out _icpCookie);
        }

        public int GetFingerIndex()
        {
            return _device.EnrollIndex;
        }

        public ImgData GetImageData()
        {
            object image = null;

            // The engine fills the object by reference; anything other than a byte array leaves
            // Data null.
            _device.GetFingerImage(ref image);

            return new ImgData
            {
                Data = image as byte[],
                Height = _device.ImageHeight,
                Width = _device.ImageWidth
            };
        }

        public void BeginEnroll()
        {
            // Cancels any session still running before starting a new one, and the flag is set
            // only after BeginEnroll returns.
            _device.CancelEnroll();
            _device.EnrollCount = 3;
            _device.BeginEnroll();

            _isEnrolling = true;
        }

        public void CancelEnroll()
        {
            _device.CancelEnroll();
            _isEnrolling = false;
        }

        public bool IsActive => _device.Active;

        public string Name => _device.ProduceName;

        internal void Dispose()
        {
            if (_icp != null)
                _icp.Unadvise(_icpCookie);
            if (_device != null)
            {
                _device.CancelEnroll();
                _device.EndEngine();
            }
        }

        public void OnCapture(bool ActionResult, object ATemplate)
        {
            
        }

        public void OnCaptureEx(int ActionResult)
        {
            
        }

        public void OnCaptureToFile(bool ActionResult)
        {
            
        }

        /// <summary>
        /// EnrollmentEvent carries the template in Base64, or null when no byte array arrives.
        /// </summary>
        public void OnEnroll(bool ActionResult, object ATemplate)
        {
            // Any result ends the session, so later quality reports are no longer forwarded.
            _isEnrolling = false;

            if (EnrollmentEvent != null)
            {
                var data = ATemplate as byte[];
                EnrollmentEvent.Invoke(ActionResult, data != null ? Convert.ToBase64String(data) : null);
            }
        }

        public void OnEnrollEx(int ActionResult)
        {
            
        }

        public void OnEnrollToFile(bool ActionResult)
        {
            
        }

        /// <summary>
        /// Queues the report onto the thread pool instead of running FingerEvent handlers inside
        /// the engine callback, and the boxed quality is unboxed in SendLiveImg. Reports arriving
        /// outside a session are dropped.
        /// </summary>
        public void OnFeatureInfo(int AQuality)
        {
            if (_isEnrolling)
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(SendLiveImg), AQuality);
            }
        }

        private void SendLiveImg(object state)
        {
            if (FingerEvent != null)
                FingerEvent((int)state);
        }




        public void OnFingerLeaving()
        {
        }

        public void OnFingerTouching()
        {
        }

        public void OnImageReceived(ref bool AImageValid)
        {
        }

        internal int GetLastQuality()
        {
            return _device.LastQuality;
        }
    }
}
