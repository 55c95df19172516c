/*
 * Exception carrying an ErrorCode; MobileKeyReader throws it with TooManyBytes16Error when a
 * mobile key ID is longer than 16 bytes.
 */
using System;

namespace Alrimex.Rfid.Twn4
{
    public class CardReaderException : Exception
    {
        public enum ErrorCode
        {
            TooManyBytes16Error = 1
        }

        public ErrorCode Error { get; }

        public CardReaderException(ErrorCode error)
            : base()
        {
            Error = error;
        }
    }
}
