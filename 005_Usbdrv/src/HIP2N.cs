/*
 * Data types for the TLV request and response protocol: entries that BLED112Device.ProcessMessage
 * builds and reads, the parser's exception, and the credentials handed out during pairing.
 */
using System;

namespace Usbdrv
{
    #region Message type
    /// <summary>
    /// One TLV entry. Type decides which member is meaningful: Status entries use Status, and the
    /// others carry Data as a byte[], string, byte or int depending on the type.
    /// </summary>
    public class TLVMessage
    {
        public TLVMessageType Type { get; set; }

        public TLVMessageStatus Status { get; set; }
        public TLVMessageEvent Event { get; set; }
        public TLVMessagePurpose Purpose { get; set; }
        public TLVMessageAlgo Algo { get; set; }
        public object Data { get; set; }
    }
    #endregion

    #region Exceptions
    /// <summary>
    /// ProcessMessage answers based on Error, and for the codes it replies to it reads the request
    /// command byte from Exception.Data under "command".
    /// </summary>
    public class ParserException : Exception
    {
        public ParserException(string message, ParseError error) : base(message)
        {
            Error = error;
        }

        public ParseError Error { get; set; }
    }
    #endregion

    /// <summary>
    /// Supplied through StartPairing. Pin is checked against GetCredentialsReq, the other values
    /// are returned on a match, and Location is also sent in GetInfoRsp.
    /// </summary>
    public class CredentialsStorage
    {
        public int Pin { get; set; }
        public string Location { get; set; }
        public byte[] KeyId { get; set; }
        public byte[] PubKey { get; set; }
        public byte[] AuthId { get; set; }
    }
}
