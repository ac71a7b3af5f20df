using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;
using Zensatra.StandInServer;
using M = Zensatra.Protocol.Message;

namespace Zensatra.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// Port 0 lets the OS pick an unused port; the listener is stopped again, so the port is
        /// free only when read, not reserved for the servers that bind it later.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Each call gets its own temp folder named by a new GUID, so tests do not share stored
        /// tokens or logs; test-key is the key Join connects with, and room1 is the only space.
        /// </summary>
        static Servers StartServers(out int http, out int session)
        {
            http = FreePort();
            session = FreePort();
            var files = Path.Combine(Path.GetTempPath(), "server-test-" + Guid.NewGuid().ToString("N"));
            return new Servers(new[] { "--http", http.ToString(), "--session", session.ToString(), "--key", "test-key", "--space", "room1,Room One,Lobby", "--files", files });
        }

        /// <summary>
        /// The Connected handler points the UDP transport at the reported endpoint before releasing
        /// the wait, so UDP is set up when Join returns; no handshake within 5 s fails the test.
        /// </summary>
        static (StreamTransport tcp, UdpTransport udp) Join(int port)
        {
            var tcp = new StreamTransport();
            var udp = new UdpTransport(tcp);
            var up = new ManualResetEventSlim();
            tcp.Connected += (_, ep) => { udp.Connect(ep); up.Set(); };
            tcp.Connect("127.0.0.1", (ushort)port, "", "test-key");
            Assert.True(up.Wait(5000), "handshake");
            return (tcp, udp);
        }

        static Message WaitFor<T>(StreamTransport t, MessageName<T> name, Func<T, bool> match) where T : Google.Protobuf.IMessage<T>, new() =>
            WaitFor(t.ReceiveAll, name, match);

        /// <summary>
        /// Polls up to 500 times with 10 ms sleeps, about 5 s plus receive time, and returns the
        /// first message of the named type that passes match. Messages that receive hands back but
        /// don't match are not kept, so a later WaitFor on the same source cannot find them. Throws
        /// TimeoutException naming the message.
        /// </summary>
        static Message WaitFor<T>(Func<IEnumerable<Message>> receive, MessageName<T> name, Func<T, bool> match) where T : Google.Protobuf.IMessage<T>, new()
        {
            for (int i = 0; i < 500; i++)
            {
                foreach (var m in receive())
                {
                    if (m.Type == name.Hash && match(m.Unwrap<T>())) return m;
                }
                Thread.Sleep(10);
            }
            throw new TimeoutException("no " + name);
        }

        [Fact]
        public void SecondClientSeesFirstJoinAndItsRelayedTraffic()
        {
            using var servers = StartServers(out _, out int port);
            var (bTcp, bUdp) = Join(port);
            var (aTcp, aUdp) = Join(port);
            using (bTcp) using (bUdp) using (aTcp) using (aUdp)
            {
                // ValueOr(0) gives 0 for a missing identity; the NotEqual check needs the two
                // clients to hold distinct values.
                uint a = aTcp.Identity.ValueOr(0), b = bTcp.Identity.ValueOr(0);
                Assert.NotEqual(a, b);
                bTcp.Send(Message.FromObject(M.Client.AddRequest, new ClientAddRequest { Hash = "hb", UserId = "b@local" }));
                // B's own add response confirms its registration before A joins, so the response
                // for A that arrives on B shows the server passed A's add on to an existing
                // member.
                WaitFor(bTcp, M.Client.AddResponse, r => r.Hash == "hb" && r.ClientId == b);
                aTcp.Send(Message.FromObject(M.Client.AddRequest, new ClientAddRequest { Hash = "ha", UserId = "a@local" }));
                WaitFor(bTcp, M.Client.AddResponse, r => r.Hash == "ha" && r.ClientId == a);

                aTcp.Send(Message.FromObject(M.Trigger.Invoke, new Trigger { Name = "door", SourceId = a }));
                // The copy B receives must carry A's identity in Raw.From; A also receives its own
                // trigger, checked next.
                Assert.Equal(a, WaitFor(bTcp, M.Trigger.Invoke, t => t.Name == "door").Raw.From);
                WaitFor(aTcp, M.Trigger.Invoke, t => t.Name == "door");

                // Unreliable traffic goes over UDP to the others, once each client's first datagram bound it.
                aUdp.Send(Message.FromObject(M.Avatar.IKPacket, new Protocol.Proto.Avatar.IKPacket { ClientId = a }));
                WaitFor(bUdp.ReceiveAll, M.Avatar.IKPacket, k => k.ClientId == a);

                // A later Trigger.Request is answered from the relayed state, to the requester only.
                bTcp.Send(Message.FromObject(M.Trigger.Request, new Trigger { Name = "door", SourceId = b }));
                WaitFor(bTcp, M.Trigger.Invoke, t => t.Name == "door" && t.SourceId == a);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task StartSessionNeedsTheIssuedTokenAndPointsAtTheSessionServer()
        {
            // The session port is kept to compare it with the port the start-session reply points
            // clients at.
            using var servers = StartServers(out int http, out int session);
            using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{http}") };
            System.Threading.Tasks.Task<HttpResponseMessage> Post(string token, string serverKey)
            {
                var req = new HttpRequestMessage(HttpMethod.Post, "/api/start-session")
                {
                    Content = new StringContent($"{{\"serverKey\":\"{serverKey}\",\"serviceUrl\":\"x\"}}", Encoding.UTF8, "application/json")
                };
                if (token != null) req.Headers.Add("Authorization", "Bearer " + token);
                return client.SendAsync(req);
            }
            // A token the server did not issue gets 401 even for the existing space room1.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Post("not-a-token", "room1")).StatusCode);

            // /sign-in returns JSON whose id_token is the bearer token used below.
            var token = (string)JsonNode.Parse(await client.GetStringAsync("/sign-in?name=alice"))["id_token"];
            var ok = await Post(token, "room1");
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            var body = JsonNode.Parse(await ok.Content.ReadAsStringAsync());
            Assert.Equal(session, (int)body["sessionServicesPort"]);
            Assert.Equal("127.0.0.1", (string)body["sessionServicesUrl"]);

            var missing = await Post(token, "nope");
            Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
            // An unknown space key gets 400 with errorCode "5" in the JSON body.
            Assert.Equal("5", (string)JsonNode.Parse(await missing.Content.ReadAsStringAsync())["errorCode"]);

            // A restarted server (same files folder) accepts the tokens it issued.
            servers.Dispose();
            // Reusing the HTTP port lets the same client and Post helper reach the new instance;
            // the files folder is kept while the session port is new and no --key is passed.
            using var restarted = new Servers(new[] { "--http", $"{http}", "--session", $"{FreePort()}", "--files", servers.Options.Files, "--space", "room1" });
            Assert.Equal(HttpStatusCode.OK, (await Post(token, "room1")).StatusCode);
        }

        [Fact]
        public void MembersGetTheRemainingSessionTimeAndZeroAtItsEnd()
        {
            int session = FreePort();
            var files = Path.Combine(Path.GetTempPath(), "server-test-" + Guid.NewGuid().ToString("N"));
            // --session-length 3 makes a 3 s session; the test expects RemainingTime in
            // milliseconds, so a first value in (0, 3000] and then 0, both within WaitFor's
            // roughly 5 s window.
            using var servers = new Servers(new[] { "--http", $"{FreePort()}", "--session", $"{session}", "--key", "test-key", "--space", "room1", "--files", files, "--session-length", "3" });
            var (tcp, udp) = Join(session);
            using (tcp) using (udp)
            {
                tcp.Send(Message.FromObject(M.Client.AddRequest, new ClientAddRequest { Hash = "h" }));
                WaitFor(tcp, M.Session.RemainingTime, r => r.TimeRemaining > 0 && r.TimeRemaining <= 3000);
                // The second wait reads on from where the first stopped, so the 0 must arrive
                // after a positive value.
                WaitFor(tcp, M.Session.RemainingTime, r => r.TimeRemaining == 0);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task LogDumpBatchIsStored()
        {
            using var servers = StartServers(out int http, out _);
            using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{http}") };
            var token = (string)JsonNode.Parse(await client.GetStringAsync("/sign-in?name=alice"))["id_token"];
            // As LogDumper sends it: the GraphQL JSON.
            string json = new JsonObject { ["query"] = "mutation PutLogEntry($log: String) { putLogEntry(log: $log) }",
                ["variables"] = new JsonObject { ["log"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("[LOGENTRY]a+b\n")) } }.ToJsonString();
            var req = new HttpRequestMessage(HttpMethod.Post, "/api/graphql") { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            req.Headers.Add("Authorization", "Bearer " + token);
            var reply = JsonNode.Parse(await (await client.SendAsync(req)).Content.ReadAsStringAsync());
            Assert.True((bool)reply["data"]["putLogEntry"]);
            // The log travels base64-encoded in the GraphQL variables; the stored file must hold
            // the decoded text, and Single requires exactly one file in the logs folder.
            Assert.Equal("[LOGENTRY]a+b\n", File.ReadAllText(Directory.GetFiles(Path.Combine(servers.Options.Files, "logs")).Single()));
        }
    }
}
