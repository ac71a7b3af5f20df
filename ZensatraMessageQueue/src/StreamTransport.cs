/*
 * Carries Message frames over a TCP connection or a given stream, with a background thread that
 * runs the handshake and then reads frames. Connect runs the client half and Accept the server
 * half; both return at once, and the outcome arrives through Connected or Error. Parsed frames go
 * into a concurrent queue that another thread drains with ReceiveAll, while Send writes from the
 * caller's thread under a lock shared with the handshake. Dispose sets its flag first, so failures
 * caused by the shutdown raise no Error.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Google.Protobuf;
using Optional;
using Serilog;
using Zensatra.MessageQueue.Proto;

namespace Zensatra.MessageQueue
{
    /// Handshake: the client sends [u32 BE version][u16 BE key length][key UTF-8]; the accepting side
    /// answers [u32 BE version][u8 status][u32 BE identity]. Then both ends exchange
    /// [u32 BE length][MessageFrame] frames.
    public class StreamTransport : IDisposable
    {
        public enum HandshakeStatus : byte { Accepted = 0, WrongVersion = 1, WrongKey = 2 }
        /// <summary>
        /// Frames longer than 16 MiB are rejected as a decode error before their buffer is
        /// allocated.
        /// </summary>
        const int MaxFrameLength = 16 * 1024 * 1024;

        public event EventHandler<IPEndPoint> Connected;
        public event EventHandler<IPEndPoint> Disconnected;
        public event EventHandler<StreamTransportError> Error;

        readonly ConcurrentQueue<Message> receiveQueue = new ConcurrentQueue<Message>();
        readonly object sendLock = new object();
        // A custom stream (the WebRTC tunnel) returns 0 from Read while nothing has arrived; only a
        // socket's 0-byte read means the peer closed.
        readonly bool customStream;
        TcpClient client;
        Stream stream;
        Thread thread;
        bool isClient;
        volatile bool isDisposing;
        /// <summary>
        /// Set only after a successful handshake and cleared by Close; Send refuses to write while
        /// it is false.
        /// </summary>
        volatile bool isConnected;

        public bool IsConnected => isConnected;
        public IPEndPoint RemoteEndPoint { get; private set; }
        /// <summary>
        /// None until the handshake succeeds; after that it holds the identity the accepting side
        /// assigned, which both ends then share.
        /// </summary>
        public Option<uint> Identity { get; private set; } = Option.None<uint>();

        public StreamTransport()
        {
        }

        /// <summary>
        /// For an already open stream. No socket is made, and a 0-byte read is taken to mean no
        /// data yet.
        /// </summary>
        public StreamTransport(Stream stream)
        {
            this.stream = stream;
            customStream = true;
        }

        /// Client side. Returns at once; Connected or Error is raised from the transport thread.
        public void Connect(string host, ushort port, string unused, string key)
        {
            isClient = true;
            Start(() => {
                if (!customStream)
                {
                    client = new TcpClient();
                    client.NoDelay = true;
                    client.Connect(host, port);
                    stream = client.GetStream();
                    RemoteEndPoint = Normalize(client.Client.RemoteEndPoint);
                }
                // The trimmed key is sent as UTF-8 after a 6-byte header, so key "ab" gives 8
                // bytes: the version, length 2, then the two key bytes. A null key is sent with
                // length 0.
                var k = Encoding.UTF8.GetBytes(key?.Trim() ?? "");
                var hello = new byte[6 + k.Length];
                BinaryPrimitives.WriteUInt32BigEndian(hello, Version.WIRE_VERSION);
                BinaryPrimitives.WriteUInt16BigEndian(hello.AsSpan(4), (ushort)k.Length);
                k.CopyTo(hello, 6);
                WriteAll(hello);
                // The reply is 9 bytes: 4 of version, 1 of status and 4 of identity.
                var reply = ReadExactly(9);
                var version = BinaryPrimitives.ReadUInt32BigEndian(reply);
                var status = (HandshakeStatus)reply[4];
                if (version != Version.WIRE_VERSION || status != HandshakeStatus.Accepted)
                {
                    throw new HandshakeException($"Handshake refused: {status}, server wire version {version}, ours {Version.WIRE_VERSION}");
                }
                Identity = Option.Some(BinaryPrimitives.ReadUInt32BigEndian(reply.AsSpan(5)));
            });
        }

        /// Server side: runs the accepting half of the handshake on an accepted client and, when the
        /// version and key match, assigns it `identity`. Returns at once; Connected or Error is raised
        /// from the transport thread, so subscribe first.
        public void Accept(TcpClient tcpClient, string key, uint identity)
        {
            // The socket and endpoint are set before the thread starts, so RemoteEndPoint can be
            // read as soon as Accept returns.
            client = tcpClient;
            client.NoDelay = true;
            stream = client.GetStream();
            RemoteEndPoint = Normalize(client.Client.RemoteEndPoint);
            Start(() => {
                var head = ReadExactly(6);
                var version = BinaryPrimitives.ReadUInt32BigEndian(head);
                var k = Encoding.UTF8.GetString(ReadExactly(BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(4))));
                var status = version != Version.WIRE_VERSION ? HandshakeStatus.WrongVersion
                    : k != (key?.Trim() ?? "") ? HandshakeStatus.WrongKey : HandshakeStatus.Accepted;
                var reply = new byte[9];
                BinaryPrimitives.WriteUInt32BigEndian(reply, Version.WIRE_VERSION);
                reply[4] = (byte)status;
                // A refused client is still told why, with identity 0, before this end throws and
                // closes.
                BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(5), status == HandshakeStatus.Accepted ? identity : 0);
                WriteAll(reply);
                if (status != HandshakeStatus.Accepted)
                {
                    throw new HandshakeException($"Handshake refused: {status}, client wire version {version}");
                }
                Identity = Option.Some(identity);
            });
        }

        static IPEndPoint Normalize(EndPoint ep)
        {
            var ip = (IPEndPoint)ep;
            // Dual-stack sockets report IPv4 peers as IPv4-mapped IPv6 addresses; mapping them
            // back gives endpoints in plain IPv4 form.
            return ip.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(ip.Address.MapToIPv4(), ip.Port) : ip;
        }

        void Start(Action handshake)
        {
            thread = new Thread(() => Run(handshake)) { IsBackground = true, Name = "StreamTransport" };
            thread.Start();
        }

        void Run(Action handshake)
        {
            try
            {
                handshake();
            }
            catch (Exception e)
            {
                Log.Error("TCP: connect/handshake failed: {Error}", e);
                // A failed handshake closes the connection and raises Error but not Disconnected,
                // since Connected was never raised.
                Close();
                if (!isDisposing)
                {
                    var code = e is HandshakeException ? StreamTransportError.ErrorCode.HandshakeError : StreamTransportError.ErrorCode.ConnectionError;
                    Error?.Invoke(this, new StreamTransportError(code, e));
                }
                return;
            }
            // isConnected is set before Connected is raised, so handlers can Send at once.
            isConnected = true;
            Log.Information("TCP: connected to {Endpoint}, identity {Identity}", RemoteEndPoint, Identity);
            Connected?.Invoke(this, RemoteEndPoint);
            try
            {
                while (!isDisposing)
                {
                    // The length is read as unsigned and cast to int, so a value above
                    // int.MaxValue, such as 0xFFFFFFFF, becomes -1, and the range check catches
                    // that too.
                    var length = (int)BinaryPrimitives.ReadUInt32BigEndian(ReadExactly(4));
                    if (length < 0 || length > MaxFrameLength)
                    {
                        throw new InvalidDataException($"Frame length {length} out of range");
                    }
                    receiveQueue.Enqueue(Message.FromFrame(MessageFrame.Parser.ParseFrom(ReadExactly(length))));
                }
            }
            catch (EndOfStreamException e)
            {
                // ReadExactly throws this when a socket read returns 0, which means the peer
                // closed; unless the transport is disposing, it is reported as DataReceiveError.
                Log.Debug("TCP: remote closed the connection");
                if (!isDisposing)
                {
                    Error?.Invoke(this, new StreamTransportError(StreamTransportError.ErrorCode.DataReceiveError, e));
                }
            }
            catch (Exception e)
            {
                // Exceptions caused by Dispose closing the stream, or by ReadExactly's disposal
                // check, also land here and are not reported.
                if (!isDisposing)
                {
                    Log.Error("TCP: receive failed: {Error}", e);
                    var code = e is InvalidProtocolBufferException || e is InvalidDataException ? StreamTransportError.ErrorCode.DecodeError : StreamTransportError.ErrorCode.DataReceiveError;
                    Error?.Invoke(this, new StreamTransportError(code, e));
                }
            }
            // Once the receive loop ends, the connection is closed and Disconnected is raised,
            // during Dispose as well.
            Close();
            Disconnected?.Invoke(this, RemoteEndPoint);
        }

        byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                if (isDisposing)
                {
                    throw new ObjectDisposedException(nameof(StreamTransport));
                }
                // Read may return fewer bytes than asked for, so the loop repeats until count
                // bytes are in. The disposal check before each read lets Dispose end a wait on a
                // custom stream.
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    if (!customStream)
                    {
                        throw new EndOfStreamException();
                    }
                    // On a custom stream, 0 only means no data yet, so this polls every 2 ms; n is
                    // 0, so read is unchanged.
                    Thread.Sleep(2);
                }
                read += n;
            }
            return buffer;
        }

        // Whole buffers from offset 0: the tunnel stream's Write ignores the offset.
        void WriteAll(byte[] data)
        {
            // The lock keeps a frame's length prefix and body together when several threads Send
            // at once.
            lock (sendLock)
            {
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
        }

        public void Send(Message message)
        {
            if (!isConnected)
            {
                throw new InvalidOperationException("StreamTransport is not connected");
            }
            var frame = message.Raw;
            // Only the client stamps From; on the accepting side the frame keeps the From it
            // already has. This changes message.Raw itself.
            if (isClient)
            {
                frame.From = Identity.ValueOr(0);
            }
            var size = frame.CalculateSize();
            // The prefix and body share one buffer and go out in a single WriteAll, so a 10-byte
            // frame becomes 14 bytes starting 00 00 00 0A.
            var data = new byte[4 + size];
            BinaryPrimitives.WriteUInt32BigEndian(data, (uint)size);
            frame.WriteTo(data.AsSpan(4));
            WriteAll(data);
        }

        public IEnumerable<Message> ReceiveAll()
        {
            // Drains lazily: messages that arrive while the caller is iterating are yielded too,
            // and each message is yielded once.
            while (receiveQueue.TryDequeue(out var msg))
            {
                yield return msg;
            }
        }

        void Close()
        {
            isConnected = false;
            try
            {
                stream?.Dispose();
                client?.Close();
            }
            catch (Exception e)
            {
                Log.Debug("TCP: close failed: {Error}", e);
            }
        }

        public void Dispose()
        {
            if (isDisposing)
            {
                return;
            }
            // The flag is set before Close, so the reading thread, which fails once the stream
            // goes away, knows not to raise Error.
            isDisposing = true;
            Close();
            // The thread is not joined when Dispose is called from the transport thread itself,
            // for example in a Disconnected handler, because a thread cannot wait for itself.
            // Otherwise Dispose waits at most one second.
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(1000);
            }
            GC.SuppressFinalize(this);
        }

        class HandshakeException : Exception
        {
            public HandshakeException(string message) : base(message) { }
        }
    }

    public class StreamTransportError
    {
        public enum ErrorCode
        {
            ConnectionError,
            HandshakeError,
            DataReceiveError,
            DataSendError,
            DecodeError,
            UnknownError,
        }

        public Exception exception { get; private set; }
        public ErrorCode errorCode { get; private set; }

        public StreamTransportError(ErrorCode errorCode, Exception e)
        {
            this.errorCode = errorCode;
            this.exception = e;
        }
    }
}
