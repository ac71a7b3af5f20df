/*
 * Serves one accepted TCP client on its own background thread. Start launches Run, which answers
 * the HTTP upgrade by hand, wraps the stream in a server-side WebSocket, raises HandshakeCompleted
 * and then receives until the peer closes. Disconnected is raised once Run ends, whether the
 * handshake was refused, an exception was logged or the socket closed normally. Messages are
 * assembled from their fragments before use; while not ready they are read and thrown away. Binary
 * data is appended into the shared customInputStream, and its position is mirrored to the server.
 * Sends and the close reply are serialized on sendLock, since a WebSocket takes one send at a
 * time.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Zensatra.Network
{
    /// <summary>
    /// One client of the local WebSocket server. The HTTP upgrade is done here; frames are read
    /// and written by System.Net.WebSockets. The request path or query (/unordered,
    /// ?channel=control) or the requested sub-protocol names the channel; ordered otherwise.
    /// Binary messages go to customInputStream at writePosition; every message raises
    /// AnyMessageReceived and text ones TextMessageReceived. Nothing is taken in while not ready.
    /// </summary>
    public class WebSocketSession : IDisposable
    {
        public readonly int Id;
        public Channel channelType = Channel.ordered;
        public MemoryStream customInputStream;
        /// <summary>
        /// This is the offset in customInputStream where the next binary message is written.
        /// ResetInputStream sets it to 0, so the next message overwrites from the start.
        /// </summary>
        public long writePosition;

        public event EventHandler HandshakeCompleted;
        public event EventHandler Disconnected;
        public event EventHandler<byte[]> AnyMessageReceived;
        public event EventHandler<string> TextMessageReceived;

        private readonly TcpClient client;
        private readonly WebSocketServer server;
        private readonly object sendLock = new object();
        private WebSocket socket;
        /// <summary>
        /// This is volatile because SetReady is called from another thread while the receive thread
        /// reads it.
        /// </summary>
        private volatile bool ready;

        public WebSocketSession(TcpClient client, int id, WebSocketServer server)
        {
            this.client = client;
            Id = id;
            this.server = server;
        }

        public void SetReady(bool ready)
        {
            this.ready = ready;
        }

        public bool IsConnected()
        {
            // The socket is null until the handshake succeeds, so the session reports not
            // connected before then.
            return client.Connected && socket?.State == WebSocketState.Open;
        }

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = $"WebSocketSession {Id}" }.Start();
        }

        public void SendMessage(byte[] data, long length, bool binary, bool partial)
        {
            if (!IsConnected())
            {
                throw new InvalidOperationException($"WebSocketSession {Id} is not connected");
            }
            lock (sendLock)
            {
                // When partial is true, the frame is sent without end-of-message, so the next call
                // continues the same message. The call blocks until the send completes.
                socket.SendAsync(new ArraySegment<byte>(data, 0, (int)length), binary ? WebSocketMessageType.Binary : WebSocketMessageType.Text, !partial, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        public void ResetInputStream()
        {
            writePosition = 0;
        }

        public void Dispose()
        {
            socket?.Dispose();
            client.Close();
        }

        private void Run()
        {
            try
            {
                NetworkStream stream = client.GetStream();
                if (Handshake(stream))
                {
                    // The WebSocket is created as the server side with no sub-protocol, because
                    // that was already agreed in the response header. It sends a keep-alive every
                    // 30 seconds.
                    socket = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
                    HandshakeCompleted?.Invoke(this, EventArgs.Empty);
                    Receive();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"WebSocketSession::Run: {Id}, {e.Message}");
            }
            // This runs on every exit path, including a refused handshake and a logged exception.
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reads the HTTP upgrade request and answers 101 with the key's accept hash, or 400/401
        /// (bad request, wrong credentials) or 503 (a second client when only one is accepted).
        /// </summary>
        private bool Handshake(NetworkStream stream)
        {
            StringBuilder request = new StringBuilder();
            // Reads one byte at a time until the text ends in a blank line, "\r\n\r\n", where the
            // last character and the one three back are both '\n'. Reading byte by byte leaves
            // every byte after the header in the stream for the WebSocket.
            while (request.Length < 4 || request[request.Length - 1] != '\n' || request[request.Length - 3] != '\n')
            {
                int b = stream.ReadByte();
                // A closed stream or a header longer than 16384 characters ends the session
                // without any response.
                if (b < 0 || request.Length > 16384)
                {
                    return false;
                }
                request.Append((char)b);
            }
            string[] lines = request.ToString().Split("\r\n");
            string target = lines[0].Split(' ').Length > 1 ? lines[0].Split(' ')[1] : "";
            string key = null, protocol = null, authorization = null;
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                // Header names are lower-cased so they match in any case, and only the first
                // offered sub-protocol is kept.
                string name = line.Substring(0, colon).Trim().ToLowerInvariant(), value = line.Substring(colon + 1).Trim();
                if (name == "sec-websocket-key") key = value;
                else if (name == "sec-websocket-protocol") protocol = value.Split(',')[0].Trim();
                else if (name == "authorization") authorization = value;
            }

            string status = null;
            if (key == null || !lines[0].StartsWith("GET "))
            {
                status = "400 Bad Request";
            }
            else if (server.userName != null && authorization != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{server.userName}:{server.password}")))
            {
                status = "401 Unauthorized";
            }
            else if (server.acceptOnce && server.Clients.Count > 0)
            {
                // The request is refused only when the server already lists a client and accepts
                // just one.
                status = "503 Service Unavailable";
            }
            if (status != null)
            {
                byte[] refusal = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                stream.Write(refusal, 0, refusal.Length);
                // After the refusal the session ends, and Run then raises Disconnected.
                return false;
            }

            // "/x?channel=control&y=1" gives "control", and "/api/unordered/" gives
            // "/api/unordered", which the next line cuts to "unordered". If neither the name nor
            // the sub-protocol parses as a Channel, the channel stays ordered.
            string channel = target.Contains("channel=") ? target.Substring(target.IndexOf("channel=") + 8).Split('&')[0] : target.Split('?')[0].TrimEnd('/');
            channel = channel.Substring(channel.LastIndexOf('/') + 1);
            if (Enum.TryParse(channel, true, out Channel named) || Enum.TryParse(protocol ?? "", true, out named))
            {
                channelType = named;
            }
            // The accept value is the standard WebSocket one: the Base64 of the SHA-1 of the
            // client's key joined to the protocol's fixed GUID.
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                $"Sec-WebSocket-Accept: {accept}\r\n" + (protocol != null ? $"Sec-WebSocket-Protocol: {protocol}\r\n" : "") + "\r\n");
            stream.Write(response, 0, response.Length);
            return true;
        }

        private void Receive()
        {
            // Each read takes at most 64 KiB, and larger messages are assembled across reads in
            // message.
            byte[] buffer = new byte[65536];
            MemoryStream message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult();
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    lock (sendLock)
                    {
                        // The close reply goes out under sendLock so it cannot overlap a
                        // SendMessage. The loop then ends, and Run raises Disconnected.
                        socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).GetAwaiter().GetResult();
                    }
                    break;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    continue;
                }
                byte[] data = message.ToArray();
                message.SetLength(0);
                // A message is dropped only after it is fully assembled, so the next message after
                // SetReady(true) starts clean.
                if (!ready)
                {
                    continue;
                }
                if (result.MessageType == WebSocketMessageType.Binary && customInputStream != null)
                {
                    // Locks on the stream object itself, so any other code that locks the same
                    // stream never sees a half-written message.
                    lock (customInputStream)
                    {
                        // If writePosition is 100, a 20-byte message fills bytes 100 to 119 and
                        // writePosition becomes 120.
                        customInputStream.Position = writePosition;
                        customInputStream.Write(data, 0, data.Length);
                        writePosition = customInputStream.Position;
                    }
                    // The server keeps the position too, for data that arrives by other paths.
                    if (channelType == Channel.ordered) server.orderedWritePosition = writePosition;
                    else if (channelType == Channel.unordered) server.unorderedWritePosition = writePosition;
                }
                // This is raised for both binary and text messages on the receive thread, and text
                // messages also go out decoded as UTF-8.
                AnyMessageReceived?.Invoke(this, data);
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    TextMessageReceived?.Invoke(this, Encoding.UTF8.GetString(data));
                }
            }
        }
    }
}
