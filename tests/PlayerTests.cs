/*
 * Runs whole Player processes against local servers and checks what they do from the outside.
 * StartServers gives each test fresh free ports and its own temp folder. It passes the key the
 * Player ships in Resources/MQKey.txt, so both sides share it, and it defines the space room1.
 * Each test starts Players through the Player class, which signs in and launches them. It then
 * waits on output lines or the Joined and Met events with long timeouts, passing each Player's log
 * as the assertion message so a failure shows the output. The using and finally blocks kill every
 * process before the test ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;
using Zensatra.StandInServer;

namespace Zensatra.Tests
{
    public class PlayerTests
    {
        // The stand-in servers on free loopback ports, with the program's key and space room1.
        internal static Servers StartServers(out int http, out int https, out string dir, params string[] more)
        {
            http = ServerTests.FreePort(); https = ServerTests.FreePort();
            // A new folder per call means the Players' data folders (dir/name) and the server's
            // files never collide between tests.
            dir = Path.Combine(Path.GetTempPath(), "player-test-" + Guid.NewGuid().ToString("N"));
            // Extra options in more go after the defaults, so a test can add server arguments.
            return new Servers(new[] { "--http", $"{http}", "--https", $"{https}", "--session", $"{ServerTests.FreePort()}",
                "--key", File.ReadAllText(Path.Combine(Player.Dir, "Resources", "MQKey.txt")).Trim(),
                "--space", "room1,Room One,Lobby", "--files", Path.Combine(dir, "server") }.Concat(more).ToArray());
        }

        // The page's loadingCompleted gets the program's init data, with the desktop platform in
        // keyboard-and-mouse mode once the space has loaded.
        [Fact]
        public void TabletPageGetsInitData()
        {
            using var servers = StartServers(out int http, out int https, out string dir);
            using var alice = new Player(http, https, dir, "alice");
            // The test waits for the Tablet to initialize and the Lobby scene to load before it
            // emits loadingCompleted. That ordering makes the platform report keyboard-and-mouse
            // mode, as the Client platform assertion below expects.
            Assert.NotNull(alice.Next(l => l.StartsWith("Tablet::OnTabletInitialized"), 90));
            Assert.NotNull(alice.Next(l => l.StartsWith("SceneManager: Loading scene completed (Lobby)"), 90));
            alice.Emit("{\"eventType\":\"loadingCompleted\"}");
            // Each Posted call discards every non-matching line it reads, so these four assertions
            // must follow the order in which the program posts the topics. A JWT starts with
            // "eyJ", the encoding of its JSON header's opening.
            Assert.StartsWith("eyJ", (string)alice.Posted("Authentication")?["token"]);
            Assert.Equal("0.0.0", (string)alice.Posted("Client version")?["value"]);
            Assert.Equal("KBAM", (string)alice.Posted("Client platform")?["PlatformType"]);
            Assert.Equal("room1", (string)alice.Posted("Force current space")?["room"]?["serverKey"]);
            Assert.DoesNotContain("[Exception]", alice.Log);
        }

        // Quit from the page ends the program; Log out also clears the stored token.
        [Fact]
        public void TabletPageQuitsAndLogsOut()
        {
            using var servers = StartServers(out int http, out int https, out string dir);
            foreach (var name in new[] { "alice", "bob" })
            {
                // Each data folder is seeded with a stored token in the file the Player reads
                // under dir/name, so Log out has a token to clear while Quit keeps it.
                Directory.CreateDirectory(Path.Combine(dir, name));
                File.WriteAllText(Path.Combine(dir, name, "PlayerPrefs.json"), "{\"AUTH0_LastUsedToken\":{\"s\":\"stored\"}}");
            }
            using var alice = new Player(http, https, dir, "alice");
            using var bob = new Player(http, https, dir, "bob");
            // Both Players must have joined before the page messages are sent, so Quit and Log out
            // act on a running session.
            Assert.True(alice.Joined.Wait(TimeSpan.FromSeconds(90)), alice.Log);
            Assert.True(bob.Joined.Wait(TimeSpan.FromSeconds(90)), bob.Log);
            alice.Send("Quit");
            bob.Send("Log out");
            Assert.True(alice.Process.WaitForExit(30000), alice.Log);
            Assert.True(bob.Process.WaitForExit(30000), bob.Log);
            Assert.Contains("AUTH0_LastUsedToken", File.ReadAllText(Path.Combine(alice.DataDir, "PlayerPrefs.json")));
            Assert.DoesNotContain("AUTH0_LastUsedToken", File.ReadAllText(Path.Combine(bob.DataDir, "PlayerPrefs.json")));
        }

        // Starts the program twice as Player/ does (own processes, own command lines) against the
        // stand-in servers: each joins the space its URL names and sees the other join.
        [Fact]
        public void TwoPlayersJoinTheSpaceAndMeet()
        {
            using var servers = StartServers(out int http, out int https, out string dir);
            var alice = new Player(http, https, dir, "alice");
            var bob = new Player(http, https, dir, "bob");
            try
            {
                Assert.True(alice.Joined.Wait(TimeSpan.FromSeconds(90)), alice.Log);
                Assert.True(bob.Joined.Wait(TimeSpan.FromSeconds(90)), bob.Log);
                // The log is read only after Joined is set, so the fetch line has already been
                // written by then.
                Assert.Contains("Fetching space by server key room1 succeeded", alice.Log);
                // Met is set on the first "New remote client" line; each Player must see the other
                // one.
                Assert.True(alice.Met.Wait(TimeSpan.FromSeconds(30)), alice.Log);
                Assert.True(bob.Met.Wait(TimeSpan.FromSeconds(30)), bob.Log);
            }
            finally
            {
                alice.Dispose();
                bob.Dispose();
            }
        }
    }
}
