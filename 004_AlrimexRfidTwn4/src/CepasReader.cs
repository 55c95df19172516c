/*
 * Reads purse data from a CEPAS card through the reader's TDX call and returns eight of its bytes
 * in a TagInfo of type TAGID_TYPE_CEPAS.
 */
using Alrimex.Rfid.Twn4.Data;
using NLog;
using System.Linq;
using System.Threading.Tasks;

namespace Alrimex.Rfid.Twn4
{
    public class CepasReader
    {
        private const int CEPAS_READ_PURSE_TIMEOUT = 800;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly Twn4Reader reader;

        /// <summary>
        /// Internal use
        /// </summary>
        internal CepasReader(Twn4Reader reader)
        {
            this.reader = reader;
        }

        public async Task<TagInfo> ReadCepas()
        {
            logger.Trace("Call ReadCepas");

            const string cmd = "90320300000000";
            byte[] result = await reader.TDX(cmd, 0xC0, CEPAS_READ_PURSE_TIMEOUT);
            // A missing reply, or one of 30 bytes or fewer, gives null instead of a tag.
            if (result == null || result.Length <= 30)
            {
                return null;
            }
            // Takes reply bytes 16 to 23 and reverses their order.
            byte[] purse = result
                .Skip(16)
                .Take(8)
                .Reverse()
                .ToArray(); // LSB
            var tag = new TagInfo
            {
                Bytes = purse,
                TagType = TagType.TAGID_TYPE_CEPAS
            };
            return tag;
        }
    }
}
