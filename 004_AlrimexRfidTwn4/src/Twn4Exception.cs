/*
 * Exception raised for a reader error result. It keeps the SimpleProtocolResult error code and
 * names it in its message.
 */
using Alrimex.Rfid.Twn4.Data;
using System;

namespace Alrimex.Rfid.Twn4
{
    internal class Twn4Exception : InvalidOperationException
    {
        public SimpleProtocolResult.ErrorCode ErrorCode { get; }

        public Twn4Exception(SimpleProtocolResult.ErrorCode error) : base($"Reader error result {error}")
        {
            ErrorCode = error;
        }
    }
}
