/*
 * Holds five flags that choose which tag families and extra reads the reader handles. The
 * parameterless constructor leaves them all false, and SetupReader turns them into a tag-type
 * mask.
 */
namespace Alrimex.Rfid.Twn4
{
    public class ReaderConfiguration
    {
        public bool ReadTags125kHz;
        public bool ReadTags13MHz;
        public bool ReadPac;
        public bool ReadMobileKey;
        public bool ReadPicard;

        public ReaderConfiguration()
        {
        }

        public ReaderConfiguration(bool readTags125kHz, bool readTags13MHz, bool readPac, bool readMobileKey, bool readPicard)
        {
            ReadTags125kHz = readTags125kHz;
            ReadTags13MHz = readTags13MHz;
            ReadPac = readPac;
            ReadMobileKey = readMobileKey;
            ReadPicard = readPicard;
        }
    }
}
