/*
 * Finds the reader's USB serial ports by vendor and product id strings, and holds reader settings
 * whose four feature switches all default to on.
 */
using System.Collections.Generic;
using TagInfo = Alrimex.Rfid.Twn4.TagInfo;

namespace Usbdrv.ViewModels.Readers.Card
{
    public class CardReaderFactory
    {
        public static List<Alrimex.Rfid.Twn4.Utils.UsbUtils.Device> GetDevices()
        {
            // Only ports whose USB ids match both constants below are returned.
            return Alrimex.Rfid.Twn4.Utils.UsbUtils.GetUsbSerialPorts(ElatecTwn4Vid, ElatecTwn4Pid);
        }

        private const string ElatecTwn4Vid = "VID_09D8";
        private const string ElatecTwn4Pid = "PID_0420";
    }

    public class CardReaderSettings
    {
        public CardReaderSettings()
        {
            IClassSESupport = true;
            CardType125kHz = true;
            CardType13MHz = true;
            PicardSupport = true;
        }

        public string DeviceName { get; set; }

        public bool IClassSESupport { get; set; }
        public bool CardType125kHz { get; set; }
        public bool CardType13MHz { get; set; }
        public bool PicardSupport { get; set; }
    }
}
