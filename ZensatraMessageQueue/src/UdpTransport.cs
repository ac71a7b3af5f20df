/*
 * Carries protobuf message frames as UDP datagrams, either over its own bound UdpClient or over a
 * supplied CustomUdpTransport tunnel. Send only queues; a dedicated send thread takes each
 * message, writes an 8-byte big-endian sequence number from SendCounter, stamps the sender
 * identity into the frame and sends header plus frame. Incoming datagrams come from the receive
 * thread (own socket) or the tunnel callback, and both pass the same filter: only numbers above
 * the highest seen are parsed and queued for ReceiveAll. receivedOrder and sentCounter are shared
 * by these threads and restarted by Connect; Dispose ends both threads.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Zensatra.MessageQueue.Proto;
using Google.Protobuf;
using Serilog;

namespace Zensatra.MessageQueue
{
    public delegate void ReceiveCallback(byte[] data, int length);
    
    /// <summary>
    /// UdpTransport hands this tunnel whole datagrams through Send and sets
    /// receiveUnorderedCallback to its own ReceiveData, so returning datagrams pass the same
    /// sequence filter as the own socket's.
    /// </summary>
    public interface CustomUdpTransport
    {
        MemoryStream inputStream { get; set; }
        void Send(byte[] buffer, int totalLength);
        void Dispose(bool disposing);
        ReceiveCallback receiveUnorderedCallback { get; set; }
    }
    
    public class UdpTransport : IDisposable
    {
        public event EventHandler Closed;
        public event EventHandler<UdpTransportError> Error;
        /// <summary>
        /// Concurrent because it is filled by the receive thread or tunnel callback and drained by
        /// ReceiveAll on the caller's thread.
        /// </summary>
        readonly ConcurrentQueue<Message> receiveQueue = new ConcurrentQueue<Message>();
        readonly BlockingCollection<Message> sendQueue = new BlockingCollection<Message>();

        // Depending on if this udp instance is the consumer or customer of the WebRtc tunnel
        // only one of the two variables is set
        private CustomUdpTransport customSocket;
        private UdpClient socket;

        /// <summary>
        /// Reports the port the own socket got, which matters when localPort was 0 and the system
        /// chose one; in tunnel mode socket is never assigned.
        /// </summary>
        public int Port => (socket.Client.LocalEndPoint as IPEndPoint).Port;

        private bool isDisposing = false;
        /// <summary>
        /// Highest sequence number accepted so far; a datagram is kept only if its number is
        /// greater.
        /// </summary>
        private ulong receivedOrder = 0;
        private Thread receiveThread = null;
        private Thread sendThread = null;
        private SendCounter sentCounter = new SendCounter();
        private StreamTransport transport;

        /// <summary>
        /// Binds the own socket to all local addresses on localPort unless a tunnel is given; on
        /// bind failure it closes the socket and rethrows. The send thread starts in both modes,
        /// the receive thread only with the own socket.
        /// </summary>
        public UdpTransport(StreamTransport streamTransport, ushort localPort = 0, CustomUdpTransport customUdpTransport = null)
        {
            this.transport = streamTransport;
            try
            {
                if (customUdpTransport != null)
                {
                    this.customSocket = customUdpTransport;
                    Log.Information("UDP transport bound to WebRTC tunnel"); 
                }
                else
                {
                    socket = new UdpClient();
                    socket.ExclusiveAddressUse = true;
                    socket.Client.Bind(new IPEndPoint(IPAddress.Any, localPort));
                    var ep = (IPEndPoint)socket.Client.LocalEndPoint;
                    Log.Information("UDP transport bound to port {LocalPort}", ep.Port); 
                }
            }
            catch (Exception e)
            {
                Log.Error("UDP bind failed: {Error}", e);
                Error?.Invoke(this, new UdpTransportError(UdpTransportError.ErrorCode.ConnectionError, e));
                socket?.Close();
                throw;
            }

            if (customSocket != null)
            {
                customSocket.receiveUnorderedCallback = ReceiveData;
            }
            else
            {
                receiveThread = new Thread(() => StartReceive());
                receiveThread.Start();
            }
            sendThread = new Thread(() => StartSend());
            sendThread.Start();
        }

        /// <summary>
        /// Restarts sequence numbering and fixes the socket's default remote, which UdpClient.Send
        /// without an endpoint requires, then queues a ping so a first datagram goes out.
        /// </summary>
        public void Connect(IPEndPoint endPoint)
        {
            Log.Debug("UDP: Connect: {Endpoint}", endPoint);
            ResetCounters();
            if (customSocket == null)
            {
                socket.Connect(endPoint);
            }
            Send(Message.Empty("Client.Ping"));
        }

        /// <summary>
        /// After this, the next sent datagram carries 1, and any incoming datagram numbered 1 or
        /// higher is accepted.
        /// </summary>
        void ResetCounters()
        {
            Log.Debug("UDP: Reset counters");
            receivedOrder = 0;
            sentCounter = new SendCounter();
        }

        void StartReceive()
        {
            while (!isDisposing)
            {
                Log.Verbose("UDP: receive loop");
                try
                {
                    IPEndPoint remoteEp = new IPEndPoint(IPAddress.Any, 0);
                    var received = socket.Receive(ref remoteEp);
                    Log.Verbose("UDP: Received {Bytes} bytes", received.Length);
                    // Datagrams are dropped while the stream transport is not connected, or when
                    // they come from another address than its remote one; the port is not
                    // compared.
                    if (!transport.IsConnected)
                    {
                        Log.Debug("UDP: Not connected, dropping received message");
                        continue;
                    }
                    if (!remoteEp.Address.Equals(transport.RemoteEndPoint.Address))
                    {
                        Log.Debug("UDP: Dropping message from invalid address (expected: {Expected}, received: {Source})", transport.RemoteEndPoint.Address, remoteEp.Address); 
                        continue;
                    }

                    // The first 8 bytes are the big-endian sequence number written by StartSend;
                    // the protobuf frame follows.
                    if (received.Length < 8)
                    {
                        Log.Warning("UDP: Malformed message, length {Length}", received.Length);
                        continue;
                    }
                    var order = BinaryPrimitives.ReadUInt64BigEndian(received.AsSpan(0, 8));
                    // Example: with receivedOrder 5, a datagram numbered 7 is accepted and raises
                    // it to 7, so a late 6 is then dropped as out of order and a second 7 as a
                    // duplicate.
                    if (order > receivedOrder)
                    {
                        var frame = MessageFrame.Parser.ParseFrom(received, 8, received.Length - 8);
                        receivedOrder = order;
                        receiveQueue.Enqueue(Message.FromFrame(frame));
                    }
                    else if (order < receivedOrder)
                    {
                        Log.Warning("UDP: Dropped out-of-order message (expected >{ReceivedOrder}, received {Order})", receivedOrder, order);
                    }
                    else
                    {
                        Log.Warning("UDP: Dropped duplicate message (expected >{ReceivedOrder}, received {Order})", receivedOrder, order);
                    }
                }
                catch (SocketException e)
                {
                    // A break inside this switch leaves only the switch, so the loop keeps reading
                    // until isDisposing is set; the isDisposing check keeps the throw caused by
                    // Close in Disconnect from raising Error.
                    switch (e.SocketErrorCode) {
                    case SocketError.Shutdown:
                    case SocketError.Disconnecting:
                        Closed?.Invoke(this, null);
                        break;

                    case SocketError.TimedOut:
                    case SocketError.TryAgain:
                        // transient, keep listening
                        continue;
                    default:
                        Log.Error("Failed to read message: {Error}", e);
                        if (!isDisposing)
                        {
                            Error?.Invoke(this, new UdpTransportError(UdpTransportError.ErrorCode.DataReceiveError, e));
                        }
                        break;
                    }
                }
                catch (InvalidProtocolBufferException e)
                {
                    Log.Error("Failed to decode message: {Error}", e);
                    Error?.Invoke(this, new UdpTransportError(UdpTransportError.ErrorCode.DecodeError, e));
                    // This break leaves the while loop, so one unparsable frame ends receiving on
                    // the own socket.
                    break;
                }
            }
            Log.Debug("UDP receive exited");
        }
        
        /// <summary>
        /// Runs on whichever thread the tunnel calls it from. A decode error here only raises Error
        /// and does not stop later deliveries. Length checks and parsing go by received.Length.
        /// </summary>
        void ReceiveData(byte[] received, int length)
        {
            try
            {
                if (received.Length < 8)
                {
                    Log.Warning("UDP: Malformed message, length {Length}", received.Length);
                    return;
                }
                var order = BinaryPrimitives.ReadUInt64BigEndian(received.AsSpan(0, 8));
                if (order > receivedOrder)
                {
                    var frame = MessageFrame.Parser.ParseFrom(received, 8, received.Length - 8);
                    receivedOrder = order;
                    receiveQueue.Enqueue(Message.FromFrame(frame));
                }
                else if (order < receivedOrder)
                {
                    Log.Warning("UDP: Dropped out-of-order message (expected >{ReceivedOrder}, received {Order})", receivedOrder, order);
                }
                else
                {
                    Log.Warning("UDP: Dropped duplicate message (expected >{ReceivedOrder}, received {Order})", receivedOrder, order);
                }
            }
            catch (InvalidProtocolBufferException e)
            {
                Log.Error("Failed to decode message: {Error}", e);
                Error?.Invoke(this, new UdpTransportError(UdpTransportError.ErrorCode.DecodeError, e));
            }
        }

        void StartSend()
        {
            // One buffer is reused for every datagram. The MemoryStream over it cannot grow, so a
            // frame too large for the remaining space throws and ends the loop through the general
            // handler.
            byte[] sendBuffer = new byte[65507];
            Message msg = null;
            while (!isDisposing)
            {
                // Only logs; the message is still sent, with sender 0.
                if (!transport.Identity.HasValue) {
                    Log.Warning("Can't send UDP message due to incomplete authentication");
                }
                try
                {
                    msg = sendQueue.Take();
                    Log.Verbose("Encoding UDP message: {@Message}", msg);
                    var from = transport.Identity.ValueOr(0);
                    var order = sentCounter.Next();
                    BinaryPrimitives.WriteUInt64BigEndian(sendBuffer.AsSpan(0, 8), order);
                    var s = new MemoryStream(sendBuffer, 8, sendBuffer.Length - 8);
                    var frame = msg.Raw;
                    frame.From = from;
                    frame.WriteTo(s);
                    // The datagram length is the frame bytes written plus the 8-byte header.
                    var length = (int)s.Position + 8;
                    if (customSocket == null)
                    {
                        socket.Send(sendBuffer, length);
                    }
                    else
                    {
                        customSocket.Send(sendBuffer, length);
                    }
                    // Zeroes just the bytes sent, so the buffer is all zero again before the next
                    // message.
                    Array.Clear(sendBuffer, 0, length);
                }
                catch (ObjectDisposedException)
                {
                    Log.Debug("UDP socket was closed or send queue disposed");
                    return;
                }
                catch (Exception e)
                {
                    // Disconnect interrupts a Take blocked here, and the resulting
                    // ThreadInterruptedException lands in this handler. The handler raises Error
                    // only if disposal has not begun, and the loop ends either way.
                    Log.Error("Failed to encode UDP message: {Error}", e);
                    if (!isDisposing)
                        Error?.Invoke(this, new UdpTransportError(UdpTransportError.ErrorCode.DataSendError, e));
                    break;
                }
            }
            Log.Debug("UDP send exited");
        }

        /// <summary>
        /// Encoding and sending happen later on the send thread, in the order messages are added.
        /// </summary>
        public void Send(Message message)
        {
            sendQueue.Add(message);
        }

        /// <summary>
        /// Lazily drains the queue: messages arriving during enumeration are yielded too, and it
        /// stops at the first moment the queue is empty.
        /// </summary>
        public IEnumerable<Message> ReceiveAll()
        {
            Message msg = null;
            while (receiveQueue.TryDequeue(out msg))
            {
                yield return msg;
            }
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (customSocket != null)
                {
                    customSocket.Dispose(true);
                }
                Disconnect();
            }
        }

        /// <summary>
        /// isDisposing is set first so both loops stop at their next check and error handlers stay
        /// quiet. Closing the socket unblocks a pending Receive, and Interrupt wakes the send
        /// thread from Take. Repeated calls do nothing.
        /// </summary>
        void Disconnect()
        {
            if (!isDisposing)
            {
                isDisposing = true;
                socket?.Close();
                // An Error handler may tear the connection down on the receive thread itself, or wait there
                // for a teardown on another thread that disposes this transport: neither waits for good.
                if (receiveThread != Thread.CurrentThread) receiveThread?.Join(1000);
                receiveThread = null;
                sendThread?.Interrupt();
                sendThread = null;
            }
        }
        #endregion
    }

    /// <summary>
    /// Thread-safe counter whose first Next returns 1; ResetCounters replaces it instead of
    /// resetting it.
    /// </summary>
    class SendCounter
    {
        int count = 0;
        public UInt32 Next() => (UInt32)Interlocked.Increment(ref count);
    }

    /// <summary>
    /// Pairs an error category with the exception behind it, if any; the category is UnknownError
    /// unless one is given.
    /// </summary>
    public class UdpTransportError
    {
        public enum ErrorCode
        {
            ConnectionError,
            DataReceiveError,
            DataSendError,
            DecodeError,
            UnknownError,
        }

        public Exception exception { get; private set; }
        public ErrorCode errorCode { get; private set; } = ErrorCode.UnknownError;

        public UdpTransportError(Exception e)
        {
            this.exception = e;
            this.errorCode = ErrorCode.UnknownError;
        }

        public UdpTransportError(ErrorCode errorCode)
        {
            this.errorCode = errorCode;
            this.exception = null;
        }

        public UdpTransportError(ErrorCode errorCode, Exception e)
        {
            this.errorCode = errorCode;
            this.exception = e;
        }
    }
}
