using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;
using Zensatra.StandInServer;

namespace Zensatra.Tests
{
    public class SpaceTests
    {
        // The page's Join space: the room as spaceByServerKey gives it.
        internal static string Join(Space s, bool everyone) => new JsonObject { ["room"] = new JsonObject { ["name"] = s.Name, ["ip"] = "127.0.0.1",
            ["port"] = s.Port, ["sceneName"] = s.SceneName, ["sceneUrl"] = s.SceneUrl, ["serverKey"] = s.Key }, ["takeEveryone"] = everyone }.ToJsonString();

        static string Lobby(Player p) => p.Next(l => l.StartsWith("SceneManager: Loading scene completed (Lobby)"), 120) ?? p.Log;

        // Alice takes everyone to room2 (after a Join space without a room); Bob's page is asked
        // to join it and does; both connect to room2, meet there and load its scene.
        [Fact]
        public void JoinSpaceTakesEveryoneAlong()
        {
            using var servers = PlayerTests.StartServers(out int http, out int https, out string dir, "--space", "room2,Room Two,Lobby");
            var room2 = servers.Options.Spaces[1];
            using var alice = new Player(http, https, dir, "alice");
            using var bob = new Player(http, https, dir, "bob");
            Assert.StartsWith("SceneManager", Lobby(alice));
            Assert.StartsWith("SceneManager", Lobby(bob));
            alice.Send("Join space");
            Assert.NotNull(alice.Next(l => l.Contains("Space::JoinSpace: Trying to join a null space"), 30));
            alice.Send("Join space", Join(room2, true));
            Assert.Equal("room2", (string)bob.Posted("Request join space")?["value"]);
            bob.Send("Join space", Join(room2, false));
            foreach (var p in new[] { alice, bob })
            {
                Assert.True(p.Next(l => l == $"SessionClient: Connected to 127.0.0.1:{room2.Port}", 120) != null, p.Log);
                Assert.True(p.Next(l => l.StartsWith("RemoteClientList: New remote client"), 60) != null, p.Log);
                Assert.StartsWith("SceneManager", Lobby(p));
            }
        }

        // Alice's server stops: the reconnect dialog shows (the page is told to return to its main
        // menu; joining the space she is in is refused), and once the server is back she rejoins.
        [Fact]
        public void LostConnectionReconnects()
        {
            var servers = PlayerTests.StartServers(out int http, out int https, out string dir);
            var o = servers.Options;
            using var alice = new Player(http, https, dir, "alice");
            try
            {
                Assert.StartsWith("SceneManager", Lobby(alice));
                alice.Joined.Reset();
                servers.Dispose();
                Assert.True(alice.Posted("Return to main menu", 60) != null, alice.Log);
                alice.Send("Join space", Join(o.Spaces[0], false));
                Assert.NotNull(alice.Next(l => l.StartsWith("RoomManager: Already in or entering room"), 30));
                servers = new Servers(new[] { "--http", $"{http}", "--https", $"{https}", "--session", $"{o.Session}", "--key", o.Key,
                    "--space", "room1,Room One,Lobby", "--files", o.Files });
                Assert.True(alice.Joined.Wait(TimeSpan.FromSeconds(120)), alice.Log);
            }
            finally { servers.Dispose(); }
        }

        // A 50 s session: both pages get the time left and both leave for home when it has run
        // out; there a Join space with an unknown space key is refused with a dialog.
        [Fact]
        public void SessionEndsWhenItsTimeRunsOut()
        {
            using var servers = PlayerTests.StartServers(out int http, out int https, out string dir, "--session-length", "50");
            using var alice = new Player(http, https, dir, "alice");
            using var bob = new Player(http, https, dir, "bob");
            foreach (var p in new[] { alice, bob })
                Assert.True(p.Posted("Remaining session time", 120)?["value"] is JsonNode v && (int)v > 0, p.Log);
            foreach (var p in new[] { alice, bob })
            {
                Assert.True(p.Next(l => l.Contains("SessionClient::SetupSessionTimeListener: Session expired"), 60) != null, p.Log);
                Assert.NotNull(p.Next(l => l.StartsWith("SceneManager: Loading scene completed (home_space)"), 60));
            }
            alice.Send("Join space", Join(new Space { Key = "nope", Name = "Nope", SceneName = "Lobby" }, false));
            Assert.NotNull(alice.Next(l => l.StartsWith("[Error] RoomManager::OnSessionStatusError"), 60));
            Assert.NotNull(alice.Posted("Return to main menu", 30));
        }

        // A client older than the backend's minimum stops at the version check and shows its dialog.
        [Fact]
        public void OutdatedClientStopsAtTheVersionCheck()
        {
            using var servers = PlayerTests.StartServers(out int http, out int https, out string dir, "--min-version", "99.0.0");
            using var alice = new Player(http, https, dir, "alice");
            Assert.NotNull(alice.Next(l => l.Contains("Version check detected an old application version"), 120));
            Assert.NotNull(alice.Posted("Return to main menu", 60));
            Assert.False(alice.Joined.Wait(TimeSpan.FromSeconds(10)), alice.Log);
        }

        // A development build with -EnableCloudWatchLog sends its log to the backend, which stores
        // the batches: among them the error a Join space without a room logs.
        [Fact]
        public void DevelopmentBuildDumpsItsLog()
        {
            using var servers = PlayerTests.StartServers(out int http, out int https, out string dir);
            using var alice = new Player(http, https, dir, "alice", "room1", "-EnableCloudWatchLog", "UNITY_DEBUG_BUILD=1");
            Assert.True(alice.Joined.Wait(TimeSpan.FromSeconds(120)), alice.Log);
            alice.Send("Join space");
            var logs = Path.Combine(servers.Options.Files, "logs");
            bool Stored() => Directory.Exists(logs) && Directory.GetFiles(logs).Any(f => File.ReadAllText(f).Contains("Trying to join a null space"));
            for (int i = 0; i < 60 && !Stored(); i++) System.Threading.Thread.Sleep(1000);
            Assert.True(Stored(), alice.Log);
            Assert.DoesNotContain("Log dumping failed", alice.Log);
        }
    }
}
