/*
 * Sends a string with a timeout, returns the reply text, and can cancel or close.
 */
using Alrimex.Rfid.Common;
using System.Threading.Tasks;

namespace Alrimex.Rfid.Twn4;

public interface ITwn4Device : IDevice
{
    Task<string> Send(string data, int timeout);
    public void Cancel();
    void Close();
}
