// Stand-in for the Fleck websocket server package, which is not served here. Only what the
// program calls: it listens, answers the opening handshake (keeping its Origin) and hands the
// framing on to System.Net.WebSockets.WebSocketProtocol.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Fleck
{
    public enum LogLevel
    {
        Debug
    }

    public static class FleckLog
    {
        /// <summary>
        /// Nothing in this stub reads Level or writes any log, so setting it changes no output,
        /// unlike Fleck, whose FleckLog writes messages at or above this level.
        /// </summary>
        public static LogLevel Level = LogLevel.Debug;
    }

    public interface IWebSocketConnectionInfo
    {
        string Origin { get; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        /// <summary>
        /// Send here returns nothing and blocks until the frame is written, unlike Fleck, where
        /// Send returns a Task.
        /// </summary>
        void Send(string message);
        void Close();
    }

    public class WebSocketServer : IDisposable
    {
        private readonly Uri location;
        private TcpListener listener;

        /// <param name="location">ws://ip:port</param>
        public WebSocketServer(string location)
        {
            this.location = new Uri(location);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            // Only plain ws is served; Fleck also serves wss when given a certificate, for which
            // this class has no property.
            listener = new TcpListener(IPAddress.Parse(location.Host), location.Port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        var connection = new WebSocketConnection();
                        config(connection);
                        new Thread(() => connection.Run(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                    // the listener was stopped
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener?.Stop();
        }
    }

    class WebSocketConnection : IWebSocketConnection, IWebSocketConnectionInfo
    {
        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = message => { };
        public IWebSocketConnectionInfo ConnectionInfo => this;
        /// <summary>The handshake's Origin header, or null when the client sent none.</summary>
        public string Origin { get; private set; }

        private WebSocket socket;
        private readonly object sendLock = new object();

        public void Run(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    string key = ReadRequestKey(stream);
                    string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(
                        Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\n"
                        + "Upgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                    stream.Write(response, 0, response.Length);
                    socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromMinutes(2));
                    OnOpen();
                    ReceiveLoop();
                }
            }
            catch (Exception)
            {
                // the client went away
            }
            OnClose();
        }

        private string ReadRequestKey(Stream stream)
        {
            var header = new List<byte>();
            while (!Encoding.ASCII.GetString(header.ToArray()).EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0) throw new IOException("Connection closed during the handshake");
                header.Add((byte)b);
            }
            string key = null;
            foreach (string line in Encoding.ASCII.GetString(header.ToArray()).Split('\n'))
            {
                int colon = line.IndexOf(':');
                string name = colon > 0 ? line.Substring(0, colon).Trim() : "";
                if (name.Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                {
                    key = line.Substring(colon + 1).Trim();
                }
                else if (name.Equals("Origin", StringComparison.OrdinalIgnoreCase))
                {
                    Origin = line.Substring(colon + 1).Trim();
                }
            }
            return key ?? throw new IOException("No Sec-WebSocket-Key");
        }

        private void ReceiveLoop()
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    // Binary messages are dropped here, unlike Fleck, which hands them to an
                    // OnBinary handler that this interface lacks.
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                    }
                    message.SetLength(0);
                }
            }
        }

        /// <summary>
        /// Sends the close frame; no message is read after it.
        /// </summary>
        public void Close()
        {
            lock (sendLock)
            {
                try
                {
                    socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "", CancellationToken.None).Wait();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// One message at a time; a closed connection drops it.
        /// </summary>
        public void Send(string message)
        {
            lock (sendLock)
            {
                try
                {
                    socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)),
                        WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
