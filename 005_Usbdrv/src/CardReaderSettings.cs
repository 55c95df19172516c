/*
 * Card reader options; a new instance turns on IClassSESupport and both card-type flags, and
 * leaves DeviceName null.
 */
namespace Usbdrv
{
    public class CardReaderSettings
    {
        public CardReaderSettings()
        {
            IClassSESupport = true;
            CardType125kHz = true;
            CardType13MHz = true;
        }

        public string DeviceName { get; set; }
        public bool IClassSESupport { get; set; }
        public bool CardType125kHz { get; set; }
        public bool CardType13MHz { get; set; }
    }
}
