/*
 * Mode byte passed with file read and write requests; no member uses 0x02.
 */
namespace Alrimex.Rfid.Twn4.Data;

public enum DesfireCommunicationSettings
{
    Plain = 0x00,
    Maced = 0x01,
    Enc = 0x03
}
