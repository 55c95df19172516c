// Stand-in for the fingerprint reader's COM SDK (ZKFPEngXControl), which cannot be had here. No
// reader is attached: InitEngine reports failure, and the engine never raises events.
namespace ZKFPEngXControl
{
    /// <summary>
    /// Events the engine raises to an advised sink.
    /// </summary>
    public interface IZKFPEngXEvents
    {
        void OnCapture(bool ActionResult, object ATemplate);
        void OnCaptureEx(int ActionResult);
        void OnCaptureToFile(bool ActionResult);
        void OnEnroll(bool ActionResult, object ATemplate);
        void OnEnrollEx(int ActionResult);
        void OnEnrollToFile(bool ActionResult);
        void OnFeatureInfo(int AQuality);
        void OnFingerLeaving();
        void OnFingerTouching();
        void OnImageReceived(ref bool AImageValid);
    }

    public interface ZKFPEngX
    {
        int InitEngine();
        void EndEngine();
        string ProduceName { get; }
        string FPEngineVersion { get; set; }
        bool Active { get; }
        int EnrollIndex { get; }
        int EnrollCount { get; set; }
        void BeginEnroll();
        void CancelEnroll();
        bool GetFingerImage(ref object AFingerImage);
        int ImageHeight { get; }
        int ImageWidth { get; }
        int LastQuality { get; }
    }

    public class ZKFPEngXClass : ZKFPEngX
    {
        /// <summary>
        /// Non-zero: no reader is attached.
        /// </summary>
        private const int NoReader = 1;

        public int InitEngine() => NoReader;

        public void EndEngine()
        {
        }

        public string ProduceName => "";
        public string FPEngineVersion { get; set; } = "";
        public bool Active => false;
        public int EnrollIndex => 0;
        public int EnrollCount { get; set; }

        public void BeginEnroll()
        {
        }

        public void CancelEnroll()
        {
        }

        public bool GetFingerImage(ref object AFingerImage)
        {
            AFingerImage = null;
            return false;
        }

        public int ImageHeight => 0;
        public int ImageWidth => 0;
        public int LastQuality => 0;
    }
}
