using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;
using Zensatra.StandInServer;

namespace Zensatra.Tests
{
    // Issue 17's jobs from the tablet page with two Players in room1: what alice does reaches bob.
    public class ObjectPageTests : IDisposable
    {
        readonly Servers servers;
        readonly Player alice, bob;
        readonly int http;

        public ObjectPageTests()
        {
            servers = PlayerTests.StartServers(out http, out int https, out string dir);
            alice = new Player(http, https, dir, "alice");
            bob = new Player(http, https, dir, "bob");
            foreach (var p in new[] { alice, bob })
                Assert.NotNull(p.Next(l => l.StartsWith("SceneManager: Loading scene completed (Lobby)"), 120));
            Assert.True(alice.Met.Wait(30000) && bob.Met.Wait(30000), alice.Log);
        }

        public void Dispose() { alice.Dispose(); bob.Dispose(); servers.Dispose(); }

        // The value of a member of each live object of the type, as bob's program finds it.
        static string Show(Player p, string type, string member)
        {
            p.Do($"show {type} {member}");
            return p.Next(l => l.StartsWith($"show {type} "), 3);
        }

        // A team file on the stand-in server; its signed download URL.
        string Upload(string path, byte[] data)
        {
            using var client = new System.Net.Http.HttpClient();
            string Url(string type) => (string)System.Text.Json.Nodes.JsonNode.Parse(client.PostAsync($"http://127.0.0.1:{http}/api/upload-file",
                new System.Net.Http.StringContent($"{{\"sessionStatePath\":\"{path}\",\"urlType\":\"{type}\"}}")).Result.Content.ReadAsStringAsync().Result)["fileUrl"];
            client.PutAsync(Url("putObject"), new System.Net.Http.ByteArrayContent(data)).Result.EnsureSuccessStatusCode();
            return Url("getObject");
        }

        // The context menu alice's page gets for the object she right-clicks; her page selects an entry.
        JsonNode Context(string type, string select = null)
        {
            alice.Do($"call {type} ShowContext");
            var menu = alice.Posted("Open context menu", 20);
            if (select != null) alice.Send("Context select", $"{{\"value\":\"{select}\"}}");
            return menu;
        }

        // A spawned clock reaches bob; moved, it arrives at its new place; locked, bob cannot grab
        // it; deleted, it goes. An unknown id spawns nothing.
        [Fact]
        public void SpawnedObjectIsSharedMovedLockedAndDeleted()
        {
            alice.Send("Spawn object", "{\"id\":\"globe\"}");
            Assert.NotNull(alice.Next(l => l.Contains("Unidentified object globe"), 20));
            alice.Send("Spawn object", "{\"id\":\"clock\"}");
            Assert.NotNull(Poll(bob, "Zensatra.UI.ClockDisplay", "name", "clock(Clone)"));
            var menu = Context("Zensatra.UI.ObjectContext", "Manipulate object");
            string id = menu["contextList"].AsArray().Select(e => (string)e).First(e => e.StartsWith("Lock:")).Split(':')[1];
            alice.Send("Set Object position", "{\"value\":{\"x\":1,\"y\":2,\"z\":3}}");
            Assert.NotNull(Poll(bob, "Zensatra.UI.ClockDisplay", "transform.position", "(1.00, 2.00, 3.00)"));
            alice.Send("Set Object transform lock", $"{{\"instanceId\":{id},\"locked\":true}}");
            Assert.NotNull(Poll(bob, "Zensatra.Tools.GrabbableObject", "IsGrabbable", "False"));
            Context("Zensatra.UI.ObjectContext", "Delete");
            Assert.NotNull(Poll(bob, "Zensatra.UI.ClockDisplay", "name", null));
        }

        // Asks until bob's value is the one expected (null: no such object left).
        static string Poll(Player p, string type, string member, string value, int seconds = 20)
        {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; System.Threading.Thread.Sleep(300))
            {
                var line = Show(p, type, member);
                if (value == null ? line == null : line?.EndsWith(" " + value) == true) return line ?? "none";
            }
            return null;
        }

        [Fact]
        public void Explore()
        {
            using var client = new System.Net.Http.HttpClient();
            var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
            var pic = Upload("up/pic.png", png);
            var box = Upload("up/box.obj", System.Text.Encoding.ASCII.GetBytes("v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n"));
            alice.Send("Spawn object", "{\"id\":\"clock\"}");
            alice.Send("Place note", "{\"content\":\"hello\",\"fontStyle\":\"\",\"width\":0.15,\"height\":0.15,\"bgColor\":\"#FFFF00\",\"fontColor\":\"#000000\",\"fontSize\":1}");
            alice.Send("Change tool", "{\"name\":\"3DMarker\",\"state\":1,\"args\":{\"value\":\"\"}}");
            alice.Send("Import image", $"{{\"teamId\":\"team1\",\"fileUrl\":\"{pic}\"}}");
            alice.Send("Import model", $"{{\"teamId\":\"team1\",\"fileUrl\":\"{box}\"}}");
            alice.Send("Take photo", "{\"value\":\"team1\"}");
            alice.Send("Spawn object", "{\"id\":\"whiteboard\"}");
            System.Threading.Thread.Sleep(5000);
            alice.Do("call Zensatra.Tools.Drawing StartDrawing x");
            alice.Do("call Zensatra.Tools.Drawing transform.Translate 0,2,0");
            System.Threading.Thread.Sleep(500);
            alice.Do("call Zensatra.Tools.Drawing transform.Translate 0,2,0");
            System.Threading.Thread.Sleep(500);
            alice.Do("call Zensatra.Tools.Drawing StopDrawing");
            System.Threading.Thread.Sleep(5000);
            foreach (var t in new[] { "Zensatra.UI.ClockDisplay", "Zensatra.Network.Handlers.TextAnnotationAsset", "Zensatra.Tools.DrawingLine", "Zensatra.Objects.ImageAsset", "Zensatra.Objects.ModelAsset", "Zensatra.Objects.PaintingCanvas" })
                Console.WriteLine(Show(bob, t, "transform.position"));
            File.WriteAllText("/tmp/h17b-alice.log", alice.Log);
            File.WriteAllText("/tmp/h17b-bob.log", bob.Log);
        }
    }
}
