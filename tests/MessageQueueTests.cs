/*
 * Tests the message queue transports over loopback: StreamTransport in both directions, refusal of
 * a bad handshake, the error raised when the remote closes, UdpTransport's numbered datagrams and
 * ordering, teardown from a UdpTransport Error handler, and the stability of type hashes. Most
 * tests start from Pair, which connects a client and a server StreamTransport and waits until both
 * report Connected. Drain then polls a transport's ReceiveAll until enough messages arrive. UDP
 * traffic is checked byte by byte: an 8-byte big-endian sequence number followed by a serialized
 * MessageFrame.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Xunit;
using Zensatra.MessageQueue;
using Zensatra.MessageQueue.Proto;

namespace Zensatra.Tests
{
    public class MessageQueueTests
    {
        /// <summary>
        /// Every test message uses this StringValue name, so Text can read the payload back;
        /// received messages carry its Hash in Type.
        /// </summary>
        static readonly MessageName<StringValue> Echo = new MessageName<StringValue>("Test.Echo");

        /// <summary>
        /// Polls source up to 500 times with 10 ms sleeps, about five seconds, stopping once count
        /// messages are gathered. One call can return several messages, so the result may hold more
        /// than count, and it holds fewer on timeout, which makes a following Single() fail.
        /// </summary>
        static List<Message> Drain(Func<IEnumerable<Message>> source, int count)
        {
            var got = new List<Message>();
            for (var i = 0; i < 500 && got.Count < count; i++)
            {
                got.AddRange(source());
                Thread.Sleep(10);
            }
            return got;
        }

        // A server side and a client side of StreamTransport on loopback; the client gets identity 7.
        static (StreamTransport server, StreamTransport client, int port) Pair()
        {
            // Port 0 lets the system pick a free port, read back on the next lines; the same
            // number is returned so the UDP test can bind to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var server = new StreamTransport();
            var client = new StreamTransport();
            // One count per side, so Wait succeeds only after both transports raise Connected.
            var up = new CountdownEvent(2);
            server.Connected += (_, _) => up.Signal();
            client.Connected += (_, _) => up.Signal();
            // The listener queues this connection, so AcceptTcpClient on the next line returns it;
            // both sides pass the same key.
            client.Connect("127.0.0.1", (ushort)port, "", "key");
            // The accepted client is given identity 7, which the tests later see as
            // client.Identity and in the From field of messages.
            server.Accept(listener.AcceptTcpClient(), "key", 7);
            // Stopping the listener after the single accept leaves the accepted connection open.
            listener.Stop();
            Assert.True(up.Wait(5000));
            return (server, client, port);
        }

        static string Text(Message m) => m.Unwrap<StringValue>().Value;

        [Fact]
        public void StreamTransportCarriesMessagesBothWays()
        {
            var (server, client, _) = Pair();
            using (server) using (client)
            {
                // ValueOr(0) yields 7 only if the server's identity reached the client.
                Assert.Equal(7u, client.Identity.ValueOr(0));
                client.Send(Message.FromObject(Echo, new StringValue { Value = "hello" }));
                var got = Drain(server.ReceiveAll, 1).Single();
                Assert.Equal(Echo.Hash, got.Type);
                // The server stamps From with the identity it assigned to this client.
                Assert.Equal(7u, got.Raw.From);
                Assert.Equal("hello", Text(got));

                server.Send(Message.FromObject(Echo, new StringValue { Value = "back" }));
                Assert.Equal("back", Text(Drain(client.ReceiveAll, 1).Single()));
            }
        }

        [Fact]
        public void HandshakeWithWrongWireVersionIsRefused()
        {
            // A plain TcpClient plays the client side by hand, so a crafted hello can be sent.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var raw = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            using var server = new StreamTransport();
            StreamTransportError error = null;
            var failed = new ManualResetEventSlim();
            server.Error += (_, e) => { error = e; failed.Set(); };
            server.Accept(listener.AcceptTcpClient(), "key", 7);
            listener.Stop();

            // Hello layout: a 4-byte big-endian wire version, a 2-byte big-endian key length, then
            // the key bytes, so 4 + 2 + 3 = 9. WIRE_VERSION - 1 guarantees a mismatch.
            var hello = new byte[9];
            BinaryPrimitives.WriteUInt32BigEndian(hello, Zensatra.MessageQueue.Version.WIRE_VERSION - 1);
            BinaryPrimitives.WriteUInt16BigEndian(hello.AsSpan(4), 3);
            "key"u8.CopyTo(hello.AsSpan(6));
            raw.GetStream().Write(hello);
            var reply = new byte[9];
            raw.GetStream().ReadExactly(reply);

            // Byte 4 of the 9-byte reply holds the handshake status.
            Assert.Equal((byte)StreamTransport.HandshakeStatus.WrongVersion, reply[4]);
            Assert.True(failed.Wait(5000));
            Assert.Equal(StreamTransportError.ErrorCode.HandshakeError, error.errorCode);
            Assert.False(server.IsConnected);
        }

        [Fact]
        public void StreamTransportRaisesErrorWhenTheRemoteCloses()
        {
            var (server, client, _) = Pair();
            var failed = new ManualResetEventSlim();
            // Only DataReceiveError counts here; the handler ignores any other code.
            client.Error += (_, e) => { if (e.errorCode == StreamTransportError.ErrorCode.DataReceiveError) failed.Set(); };
            using (client)
            {
                // Disposing the server closes its end, so the client's pending read fails and
                // raises the error.
                server.Dispose();
                Assert.True(failed.Wait(5000));
            }
        }

        [Fact]
        public void UdpTransportSendsNumberedFramesAndDropsOutOfOrder()
        {
            // client.RemoteEndPoint is the server's TCP address, so binding a UDP socket to the
            // same loopback port makes udpServer the receiving end of the UdpTransport.
            var (server, client, port) = Pair();
            using var udpServer = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            // The timeout makes Receive throw after five seconds instead of blocking if a datagram
            // never comes.
            udpServer.Client.ReceiveTimeout = 5000;
            var udp = new UdpTransport(client);
            UdpTransportError udpError = null;
            udp.Error += (_, e) => udpError = e;
            using (server) using (client) using (udp)
            {
                udp.Connect(client.RemoteEndPoint);
                udp.Send(Message.FromObject(Echo, new StringValue { Value = "up" }));

                var from = new IPEndPoint(IPAddress.Any, 0);
                // Connecting sends a Client.Ping as sequence 1; the frame is parsed after the
                // 8-byte sequence number.
                var ping = udpServer.Receive(ref from);
                Assert.Equal(1ul, BinaryPrimitives.ReadUInt64BigEndian(ping));
                Assert.Equal(Message.Empty("Client.Ping").Type.ToUInt64(), MessageFrame.Parser.ParseFrom(ping, 8, ping.Length - 8).Type);
                // The data message follows as sequence 2, and its From carries identity 7, taken
                // from the client StreamTransport.
                var data = udpServer.Receive(ref from);
                Assert.Equal(2ul, BinaryPrimitives.ReadUInt64BigEndian(data));
                var up = Message.FromFrame(MessageFrame.Parser.ParseFrom(data, 8, data.Length - 8));
                Assert.Equal(7u, up.Raw.From);
                Assert.Equal("up", Text(up));

                // Sending sequence 2, then 1, then 3 means "late" arrives below the highest number
                // already seen, so it is dropped, while "a" and "b" pass in order.
                foreach (var (order, text) in new[] { (2ul, "a"), (1ul, "late"), (3ul, "b") })
                {
                    var frame = Message.FromObject(Echo, new StringValue { Value = text }).Raw.ToByteArray();
                    var datagram = new byte[8 + frame.Length];
                    BinaryPrimitives.WriteUInt64BigEndian(datagram, order);
                    frame.CopyTo(datagram, 8);
                    udpServer.Send(datagram, datagram.Length, from);
                }
                var got = Drain(udp.ReceiveAll, 2);
                // After two messages arrive, a further wait and ReceiveAll would catch "late" if
                // it were delivered, so the assertion below would see it.
                Thread.Sleep(100);
                got.AddRange(udp.ReceiveAll());
                Assert.Equal(new[] { "a", "b" }, got.Select(Text));
            }
            // Checked after the using block, so errors raised during disposal also fail the test.
            Assert.Null(udpError);
        }

        // A datagram to a closed port fails the receive, and the Error handler tears down as SessionClient does:
        // on the receive thread itself, or waiting on a teardown elsewhere that holds its lock. Neither hangs.
        [Fact]
        public void UdpTransportErrorHandlerTearsDownWithoutHanging()
        {
            var (server, client, _) = Pair();
            using (server) using (client)
                foreach (bool lockedElsewhere in new[] { false, true })
                {
                    var teardown = new object();
                    var udp = new UdpTransport(client);
                    var raised = new ManualResetEventSlim();
                    var done = new ManualResetEventSlim();
                    // raised is set before taking the lock, so the main thread knows the receive
                    // thread is already inside the handler.
                    udp.Error += (_, _) => { raised.Set(); lock (teardown) udp.Dispose(); done.Set(); };
                    lock (teardown)
                    {
                        udp.Connect(client.RemoteEndPoint);
                        // With the lock held here, the handler is stuck waiting for it, so a
                        // Dispose on a pool thread must return within five seconds without waiting
                        // for the receive thread.
                        if (lockedElsewhere) Assert.True(raised.Wait(5000) && System.Threading.Tasks.Task.Run(udp.Dispose).Wait(5000));
                    }
                    // done is set only after the handler got the lock and its own Dispose
                    // returned.
                    Assert.True(done.Wait(5000));
                }
        }

        [Fact]
        public void TypeHashOfNameAndTypeIsStable()
        {
            // Blake2b-64 of "Client.Ping#Empty", read little-endian.
            Assert.Equal(4985677971563903082ul, new MessageName<Empty>("Client.Ping").Hash.ToUInt64());
            // A TypeHash built from the name and the payload type must equal the type
            // Message.Empty assigns.
            Assert.Equal(new TypeHash("Client.Ping", typeof(Empty)), Message.Empty("Client.Ping").Type);
        }
    }
}
