/*
 * Reader transport contract: Send posts a command string with a timeout, and Cancel aborts.
 */
using System.Threading.Tasks;

namespace Usbdrv.ViewModels.Readers.Card.Twn4
{
    public interface ITwn4Device
    {
        Task<string> Send(string data, int timeout);
        void Cancel();
    }
}
