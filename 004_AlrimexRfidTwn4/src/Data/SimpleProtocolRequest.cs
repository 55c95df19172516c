/*
 * Base for requests. ToTwn4Hex appends each subclass parameter string, with no separator, after
 * the command prefix, and enumerates GetParameters afresh on each call.
 */
using System.Collections.Generic;

namespace Alrimex.Rfid.Twn4.Data;

internal abstract class SimpleProtocolRequest
{
    internal readonly string command;

    protected abstract IEnumerable<string> GetParameters();

    public SimpleProtocolRequest(string command)
    {
        this.command = command;
    }

    public string ToTwn4Hex()
    {
        return command + string.Join("",GetParameters());
    }
}
