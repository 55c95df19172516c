/*
 * Fingerprint reader options; the quality threshold defaults to 60 and DeviceName stays null until
 * one is chosen.
 */
namespace Usbdrv
{
    public class BioReaderSettings
    {
        public BioReaderSettings()
        {
            QualityThreshold = 60;
        }

        public int QualityThreshold { get; set; }
        public string DeviceName { get; set; }
    }
}
