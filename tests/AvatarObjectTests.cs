/*
 * Covers three kinds of behaviour. Avatar components are wired onto a GameObject and advanced with
 * EngineLoop frames, then the SALSA lip sync is checked. An outgoing note edit is read back from
 * the private static outbound queue of Messaging. Session tests use Session to start Servers on
 * free ports, connect members with Member, and poll one member's transport with Receive for a
 * matching protobuf message.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CrazyMinnow.SALSA;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Zensatra.Audio;
using Zensatra.Avatars.Behaviours;
using Zensatra.JalnoRel;
using Zensatra.JalnoRel.Components;
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;
using Zensatra.StandInServer;
using M = Zensatra.Protocol.Message;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Tests
{
    public class AvatarObjectTests
    {
        [Fact]
        public void LipSyncOfANegativeVoiceSampleOpensTheMouthWithoutNaN()
        {
            var head = new GameObject("Head");
            var voice = head.AddComponent<VoiceBehaviour>();
            voice.AudioSource = head.AddComponent<QueuedAudioSource>();
            // SalsaLipSync reads the VoiceBehaviour and drives the Salsa3D on the same object, so
            // both references are set before any frame runs.
            var lipSync = head.AddComponent<SalsaLipSync>();
            lipSync.Voice = voice;
            lipSync.Salsa = head.AddComponent<Salsa3D>();
            // One frame first, so Start has run on each component before any samples are queued.
            EngineLoop.Frame(0.02f);
            // Every sample is the same negative level, so the mouth must open from a negative
            // signal.
            voice.AudioSource.ThreadSafeQueueDecodedPacket(Enumerable.Repeat(-0.5f, 48000).ToArray());
            // Fifteen frames of 0.02 s each give the voice 0.3 s of simulated time to take up the
            // queued samples.
            for (int i = 0; i < 15; i++) EngineLoop.Frame(0.02f);
            Assert.True(voice.Speaking);
            // InRange fails on NaN, so this bound also proves the average is a real number.
            Assert.InRange(lipSync.Salsa.average, 0.001f, 0.012f);
            // Destroy takes effect only at the end of a frame, so the next frame removes the head
            // before another test shares the static engine state.
            UnityEngine.Object.Destroy(head);
            EngineLoop.Frame(0.02f);
        }

        [Fact]
        public void EditNoteDataCarriesTheNoteScaleAsXYZ()
        {
            EngineLoop.RunInitializeOnLoadMethods(typeof(NoteData).Assembly);
            Messaging.Send(new Message<NoteData> { topic = "Edit note", args = new NoteData { instanceId = 7, objectScale = new Vector3(1, 2, 3) } });
            // The queue is static and can hold earlier messages, so the last entry that mentions
            // the topic is taken.
            var queue = (ConcurrentQueue<string>)typeof(Messaging).GetField("outboundMessages", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var args = JObject.Parse(queue.Last(m => m.Contains("Edit note")))["args"];
            // The scale must go out as an object with x, y and z members, and JsonUtility must
            // read that object back into the same Vector3.
            Assert.Equal(new JObject { ["x"] = 1f, ["y"] = 2f, ["z"] = 3f }, args["objectScale"]);
            Assert.Equal(new Vector3(1, 2, 3), JsonUtility.FromJson<NoteData>(args.ToString()).objectScale);
        }

        /// <summary>
        /// Connects to the local session port and waits up to 5 s for the Connected event before it
        /// registers. For hash "a" it registers UserId "a@local". The caller owns the returned
        /// transport.
        /// </summary>
        static StreamTransport Member(int port, string hash)
        {
            var tcp = new StreamTransport();
            var up = new ManualResetEventSlim();
            tcp.Connected += (_, _) => up.Set();
            tcp.Connect("127.0.0.1", (ushort)port, "", "test-key");
            Assert.True(up.Wait(5000), "handshake");
            tcp.Send(Message.FromObject(M.Client.AddRequest, new ClientAddRequest { Hash = hash, UserId = hash + "@local" }));
            return tcp;
        }

        /// <summary>
        /// Drains the transport every 10 ms until the deadline. Messages of another type, or ones
        /// that fail match, are dropped by this helper and cannot be found by a later call.
        /// </summary>
        static T Receive<T>(StreamTransport tcp, MessageName<T> name, Func<T, bool> match, int seconds) where T : Google.Protobuf.IMessage<T>, new()
        {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(10))
                foreach (var m in tcp.ReceiveAll())
                    if (m.Type == name.Hash && m.Unwrap<T>() is var t && match(t)) return t;
            throw new TimeoutException("no " + name);
        }

        /// <summary>
        /// Uses two free ports: one for HTTP and the session port handed back to the caller. A
        /// fresh files directory under the temp path keeps each run's stored files apart.
        /// </summary>
        static Servers Session(out int port)
        {
            port = ServerTests.FreePort();
            return new Servers(new[] { "--http", $"{ServerTests.FreePort()}", "--session", $"{port}", "--key", "test-key", "--space", "room1,Room One,Lobby",
                "--files", Path.Combine(Path.GetTempPath(), "avatar-object-test-" + Guid.NewGuid().ToString("N")) });
        }

        // Neither member pings: after 4 s of silence the server tells the others of each one's lag.
        [Fact]
        public void SessionServerReportsASilentMembersLag()
        {
            using var servers = Session(out int port);
            using var a = Member(port, "a");
            using var b = Member(port, "b");
            // ValueOr(0) gives 0 when b has no identity yet.
            uint bId = b.Identity.ValueOr(0);
            Assert.True(Receive(a, M.Client.Lag, l => l.ClientId == bId, 10).Lag > 4f);
        }

        // The client adds every object as Owner and never calls SetPublic; the others must still build it.
        [Fact]
        public void SessionServerAnnouncesAnObjectAddedAsOwnerToTheOthers()
        {
            using var servers = Session(out int port);
            using var a = Member(port, "a");
            using var b = Member(port, "b");
            // Waits until a has seen b join, so b is already a member when the object is added.
            Receive(a, M.Client.AddResponse, r => r.Hash == "b", 5);
            a.Send(Message.FromObject(M.DynamicObject.AddRequest, new DynamicObjectAddRequest { InstanceId = 9, AssetId = "line", Visibility = DynamicObjectVisibility.Owner }));
            Assert.Equal("line", Receive(b, M.DynamicObject.AddResponse, o => o.InstanceId == 9, 5).AssetId);
        }
    }
}
