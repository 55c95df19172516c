/*
 * WebSocket scheme choice: ws (0) is plain and wss (1) runs over TLS.
 */
namespace Usbdrv
{
    public enum WebSocketTypeConnection
    {
        ws,
        wss
    }
}
