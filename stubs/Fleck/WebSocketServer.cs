// Stand-in for the Fleck package (a WebSocket server), which is not served here. A working
// replacement for the members its callers use: it listens on the location's address and port, runs
// TLS for wss with the certificate and protocols given, answers the WebSocket upgrade and carries
// text messages both ways; .NET's WebSocket does the framing.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }

    public static class FleckLog
    {
        /// <summary>
        /// Nothing in this stub reads Level, because the stub writes no log; in Fleck, FleckLog
        /// prints messages at or above this level.
        /// </summary>
        public static LogLevel Level = LogLevel.Info;
    }

    public interface IWebSocketConnectionInfo
    {
        string Origin { get; }
        string ClientIpAddress { get; }
        Guid Id { get; }
    }

    public interface IWebSocketConnection
    {
        Action<string> OnMessage { get; set; }
        Action<Exception> OnError { get; set; }
        Action OnClose { get; set; }
        Task Send(string message);
        void Close();
        bool IsAvailable { get; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
    }

    public class WebSocketServer : IDisposable
    {
        private readonly Uri location;
        private TcpListener listener;

        public SslProtocols EnabledSslProtocols { get; set; }
        public X509Certificate2 Certificate { get; set; }
        /// <summary>
        /// Here the socket is null until Start creates the listener; in Fleck it exists after the
        /// constructor and is Fleck's ISocket wrapper, not a Socket.
        /// </summary>
        public Socket ListenerSocket => listener?.Server;

        public WebSocketServer(string location)
        {
            this.location = new Uri(location);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            listener = new TcpListener(IPAddress.Parse(location.Host), location.Port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await listener.AcceptTcpClientAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    _ = Task.Run(() => Serve(client, config));
                }
            });
        }

        private async Task Serve(TcpClient client, Action<IWebSocketConnection> config)
        {
            Stream stream = client.GetStream();
            try
            {
                if (location.Scheme == "wss")
                {
                    var ssl = new SslStream(stream);
                    await ssl.AuthenticateAsServerAsync(Certificate, false, EnabledSslProtocols, false);
                    stream = ssl;
                }

                var request = await ReadRequest(stream);
                var key = Header(request, "Sec-WebSocket-Key");
                // Only the RFC 6455 handshake is answered, and a request without Sec-WebSocket-Key
                // is closed; Fleck also has handlers for older handshakes such as draft 76.
                if (key == null)
                {
                    client.Close();
                    return;
                }

                var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                var response = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                               $"Sec-WebSocket-Accept: {accept}\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(response));

                var connection = new WebSocketConnection(
                    WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30)),
                    Header(request, "Origin"), ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString());
                config(connection);
                await connection.Receive();
            }
            catch (Exception)
            {
                client.Close();
            }
        }

        private static async Task<string> ReadRequest(Stream stream)
        {
            var request = new StringBuilder();
            var buffer = new byte[1];
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                if (await stream.ReadAsync(buffer) == 0)
                {
                    throw new IOException("Connection closed during the handshake");
                }
                request.Append((char)buffer[0]);
            }
            return request.ToString();
        }

        private static string Header(string request, string name)
        {
            foreach (var line in request.Split("\r\n"))
            {
                var colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(colon + 1).Trim();
                }
            }
            return null;
        }

        public void Dispose()
        {
            listener?.Stop();
        }
    }

    internal class WebSocketConnection : IWebSocketConnection, IWebSocketConnectionInfo
    {
        private readonly WebSocket socket;
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        private int closed;

        public Action<string> OnMessage { get; set; } = _ => { };
        public Action<Exception> OnError { get; set; } = _ => { };
        public Action OnClose { get; set; } = () => { };

        public string Origin { get; }
        public string ClientIpAddress { get; }
        public Guid Id { get; } = Guid.NewGuid();
        public IWebSocketConnectionInfo ConnectionInfo => this;

        public bool IsAvailable => socket.State == WebSocketState.Open;

        public WebSocketConnection(WebSocket socket, string origin, string clientIpAddress)
        {
            this.socket = socket;
            Origin = origin;
            ClientIpAddress = clientIpAddress;
        }

        internal async Task Receive()
        {
            var buffer = new byte[4096];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        // Binary messages are dropped here, whereas Fleck passes them to the
                        // connection's OnBinary.
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                        }
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception ex)
            {
                if (Volatile.Read(ref closed) == 0)
                {
                    OnError(ex);
                }
            }
            Close();
        }

        public async Task Send(string message)
        {
            await sending.WaitAsync();
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                sending.Release();
            }
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref closed, 1) == 1)
            {
                return;
            }
            try
            {
                if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                {
                    socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000);
                }
            }
            catch (Exception)
            {
            }
            OnClose();
        }
    }
}
