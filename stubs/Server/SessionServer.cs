// Stands in for the session server (a game's server) the client reaches over TCP (StreamTransport) and UDP, one per space.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;
using Zensatra.MessageQueue;
using Zensatra.MessageQueue.Proto;
using Zensatra.Protocol.Proto;
using M = Zensatra.Protocol.Message;

namespace Zensatra.StandInServer
{
    public sealed partial class SessionServer : IDisposable
    {
        class Peer
        {
            public uint Id;
            public StreamTransport Tcp;
            public IPEndPoint Udp;
            public uint UdpSent;
            public ulong UdpReceived;
            public bool Added;
            public ClientMode Mode;
            public string UserId;
            public DateTime LastHeard = DateTime.UtcNow;
        }

        // A client pings after 3 s without sending (SessionClient.PingSendLowWatermark); longer silence is reported as its lag.
        const int PingMs = 2000, SilenceLimitS = 20, LagLimitS = 4, RemainingTimeMs = 10000;
        static readonly TypeHash UdpHello = new TypeHash("Client.Ping", typeof(Empty));

        public readonly string SessionId = Guid.NewGuid().ToString();
        readonly Space space;
        readonly string key;
        readonly int sessionLength;
        DateTime? sessionEnd;
        DateTime nextRemainingTime;
        readonly TcpListener listener;
        readonly UdpClient udp;
        readonly Dictionary<uint, Peer> peers = new Dictionary<uint, Peer>();
        // Every accepted client, also while its handshake is still running (its UDP hello can come first).
        readonly ConcurrentDictionary<uint, Peer> accepted = new ConcurrentDictionary<uint, Peer>();
        readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        readonly Dictionary<TypeHash, Action<Peer, Message, bool>> handlers = new Dictionary<TypeHash, Action<Peer, Message, bool>>();
        readonly Thread acceptThread, udpThread, loopThread;
        volatile bool stopping;
        bool currentUdp;
        uint nextClientId = 1;

        public SessionServer(Space space, string key, int sessionLength = 0)
        {
            this.space = space;
            this.key = key;
            this.sessionLength = sessionLength;
            listener = new TcpListener(IPAddress.Loopback, space.Port);
            listener.Start();
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, space.Port));
            Register();
            acceptThread = Start(AcceptLoop, "Session.Accept");
            udpThread = Start(UdpLoop, "Session.Udp");
            loopThread = Start(MainLoop, "Session.Main");
        }

        static Thread Start(ThreadStart body, string name)
        {
            var t = new Thread(body) { IsBackground = true, Name = name };
            t.Start();
            return t;
        }

        public void Dispose()
        {
            stopping = true;
            listener.Stop();
            udp.Close();
            loopThread.Join(1000);
            foreach (var p in peers.Values.ToArray()) p.Tcp.Dispose();
        }

        void AcceptLoop()
        {
            while (!stopping)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                var peer = new Peer { Id = Interlocked.Increment(ref nextClientId) - 1, Tcp = new StreamTransport() };
                peer.Tcp.Connected += (_, ep) => inbox.Enqueue(() => { peers[peer.Id] = peer; Console.WriteLine($"Session {space.Key}: client {peer.Id} connected from {ep}"); });
                peer.Tcp.Disconnected += (_, _) => inbox.Enqueue(() => Leave(peer, "disconnected"));
                peer.Tcp.Error += (_, e) => inbox.Enqueue(() => Leave(peer, "error " + e.errorCode));
                accepted[peer.Id] = peer;
                peer.Tcp.Accept(c, key, peer.Id);
            }
        }

        void UdpLoop()
        {
            while (!stopping)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try { data = udp.Receive(ref from); }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                catch (Exception) { return; }
                if (data.Length < 8) continue;
                ulong order = BinaryPrimitives.ReadUInt64BigEndian(data);
                MessageFrame frame;
                try { frame = MessageFrame.Parser.ParseFrom(data, 8, data.Length - 8); }
                catch (InvalidProtocolBufferException) { continue; }
                inbox.Enqueue(() => OnDatagram(from, order, Message.FromFrame(frame)));
            }
        }

        void OnDatagram(IPEndPoint from, ulong order, Message msg)
        {
            Peer peer;
            if (msg.Type == UdpHello)
            {
                // The client's first datagram binds its UDP endpoint to its TCP session; its numbering starts anew.
                if (!accepted.TryGetValue(msg.Raw.From, out peer) || !peer.Tcp.RemoteEndPoint.Address.Equals(from.Address)) return;
                peer.Udp = from;
                peer.UdpReceived = order;
                peer.LastHeard = DateTime.UtcNow;
                return;
            }
            peer = peers.Values.FirstOrDefault(p => from.Equals(p.Udp));
            if (peer == null || order <= peer.UdpReceived) return;
            peer.UdpReceived = order;
            Handle(peer, msg, true);
        }

        void MainLoop()
        {
            var nextPing = DateTime.UtcNow;
            while (!stopping)
            {
                while (inbox.TryDequeue(out var work)) work();
                foreach (var p in peers.Values.ToArray())
                    foreach (var m in p.Tcp.ReceiveAll()) Handle(p, m, false);
                var now = DateTime.UtcNow;
                if (now >= nextPing)
                {
                    nextPing = now.AddMilliseconds(PingMs);
                    foreach (var p in peers.Values.ToArray())
                    {
                        double silent = (now - p.LastHeard).TotalSeconds;
                        if (silent > SilenceLimitS) { p.Tcp.Dispose(); Leave(p, "silent"); continue; }
                        if (p.Added && silent > LagLimitS) ToAll(M.Client.Lag, new ClientLag { ClientId = p.Id, Lag = (float)silent });
                        SendTcp(p, Message.Empty(M.Server.PingTCP.Name));
                        SendUdp(p, Message.Empty(M.Server.PingUDP.Name));
                    }
                    if (sessionLength > 0) SendRemainingTime(now);
                }
                Thread.Sleep(2);
            }
        }

        // With a session length, a session starts with its first member and ends for everyone at 0:
        // the members get the time left (milliseconds) every RemainingTimeMs, and 0 once it has run out.
        void SendRemainingTime(DateTime now)
        {
            if (!Members.Any()) { sessionEnd = null; return; }
            // The first time goes out a ping later, when the first member is ready for it.
            if (sessionEnd == null) { sessionEnd = now.AddSeconds(sessionLength); nextRemainingTime = now.AddMilliseconds(PingMs); }
            long left = Math.Max(0, (long)(sessionEnd.Value - now).TotalMilliseconds);
            if (left > 0 && now < nextRemainingTime) return;
            nextRemainingTime = now.AddMilliseconds(RemainingTimeMs);
            ToAll(M.Session.RemainingTime, new SessionRemainingTime { TimeRemaining = left });
        }

        void Handle(Peer peer, Message msg, bool overUdp)
        {
            peer.LastHeard = DateTime.UtcNow;
            msg.Raw.From = peer.Id;
            try
            {
                if (handlers.TryGetValue(msg.Type, out var h)) h(peer, msg, overUdp);
                else Relay(peer, msg, overUdp, false);
            }
            catch (InvalidProtocolBufferException e)
            {
                Console.WriteLine($"Session {space.Key}: undecodable {msg.Type} from {peer.Id}: {e.Message}");
            }
        }

        void SendTcp(Peer p, Message m)
        {
            try { if (p.Tcp.IsConnected) p.Tcp.Send(m); }
            catch (Exception e) { Console.WriteLine($"Session {space.Key}: send to {p.Id} failed: {e.Message}"); }
        }

        void SendUdp(Peer p, Message m)
        {
            if (p.Udp == null) return;
            var frame = m.Raw;
            var data = new byte[8 + frame.CalculateSize()];
            BinaryPrimitives.WriteUInt64BigEndian(data, ++p.UdpSent);
            frame.WriteTo(data.AsSpan(8));
            try { udp.Send(data, data.Length, p.Udp); }
            catch (Exception) { }
        }

        IEnumerable<Peer> Members => peers.Values.Where(p => p.Added).ToArray();

        void Relay(Peer from, Message m, bool overUdp, bool echo)
        {
            foreach (var p in Members)
                if (p != from || echo)
                {
                    if (overUdp) SendUdp(p, m);
                    else SendTcp(p, m);
                }
        }

        void ToAll<T>(MessageName<T> name, T obj) where T : IMessage<T>
        {
            var m = Message.FromObject(name, obj);
            foreach (var p in Members) SendTcp(p, m);
        }

        void To<T>(Peer p, MessageName<T> name, T obj) where T : IMessage<T> => SendTcp(p, Message.FromObject(name, obj));

        void On<T>(MessageName<T> name, Action<Peer, T, Message> handler) where T : IMessage<T>, new() =>
            handlers[name.Hash] = (p, m, overUdp) => { currentUdp = overUdp; handler(p, m.Unwrap<T>(), m); };

        // Passes a handled message on to the others over the transport it came by.
        void Pass(Peer from, Message m, bool echo = false) => Relay(from, m, currentUdp, echo);

        // Messages naming one receiver in ClientId go to that client only.
        void Addressed<T>(MessageName<T> name) where T : IMessage<T>, new() =>
            handlers[name.Hash] = (p, m, overUdp) =>
            {
                var obj = m.Unwrap<T>();
                if (peers.TryGetValue((uint)ClientIdField(obj.Descriptor).Accessor.GetValue(obj), out var to) && to.Added)
                {
                    if (overUdp) SendUdp(to, m);
                    else SendTcp(to, m);
                }
            };

        static FieldDescriptor ClientIdField(MessageDescriptor d) => Field(d, "ClientId");
        static FieldDescriptor Field(MessageDescriptor d, string property) => d.Fields.InDeclarationOrder().First(f => f.PropertyName == property);

        void Leave(Peer peer, string why)
        {
            accepted.TryRemove(peer.Id, out _);
            // What the peer sent before its connection ended is handled first, as it came before the end.
            if (peers.ContainsKey(peer.Id)) foreach (var m in peer.Tcp.ReceiveAll()) Handle(peer, m, false);
            if (!peers.Remove(peer.Id)) return;
            Console.WriteLine($"Session {space.Key}: client {peer.Id} left ({why})");
            bool wasMember = peer.Added;
            peer.Added = false;
            if (wasMember) ToAll(M.Client.RemoveResponse, new ClientIdentity { ClientId = peer.Id, Mode = peer.Mode });
            ReleaseHoldings(peer);
        }
    }
}
