using System;
using System.Diagnostics;
using System.IO;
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
        // Starts the program as Player/ does (its own process, its command line) against the
        // stand-in servers, and waits until the session server has given it a client id.
        [Fact]
        public void PlayerJoinsTheSpaceNamedByItsUrl()
        {
            int http = ServerTests.FreePort(), https = ServerTests.FreePort(), session = ServerTests.FreePort();
            string dir = Path.Combine(Path.GetTempPath(), "player-test-" + Guid.NewGuid().ToString("N"));
            using var servers = new Servers(new[] { "--http", $"{http}", "--https", $"{https}", "--session", $"{session}",
                "--key", File.ReadAllText(Path.Combine(PlayerDir, "Resources", "MQKey.txt")).Trim(),
                "--space", "room1,Room One,Lobby", "--files", Path.Combine(dir, "server") });
            using var client = new HttpClient();
            string token = (string)JsonNode.Parse(client.GetStringAsync($"http://127.0.0.1:{http}/sign-in?name=alice").Result)["id_token"];

            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = PlayerDir };
            foreach (var a in new[] { Path.Combine(PlayerDir, "Player.dll"), "--frames", "3000", "-ZensatraBaseUrl", $"http://127.0.0.1:{http}",
                "-AUTH0_Namespace", $"127.0.0.1:{https}", "-AUTH0_AppClientId", "zensatra-local", "--url", $"zensatra://session:room1/?token={token}" })
                start.ArgumentList.Add(a);
            start.Environment["UNITY_PLAYER_DATA_DIR"] = Path.Combine(dir, "player");
            start.Environment["UNITY_TRUST_LOOPBACK_TLS"] = "1";
            var log = new StringBuilder();
            var joined = new ManualResetEventSlim();
            using var player = Process.Start(start);
            player.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); if (e.Data?.StartsWith("SessionClient::SetClientId: New clientId") == true) joined.Set(); };
            player.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
            player.BeginOutputReadLine();
            player.BeginErrorReadLine();
            try
            {
                Assert.True(joined.Wait(TimeSpan.FromSeconds(90)), log.ToString());
                lock (log) Assert.Contains("Fetching space by server key room1 succeeded", log.ToString());
            }
            finally
            {
                if (!player.HasExited) player.Kill(true);
            }
        }

        // Player/bin/<configuration>/net10.0, beside this test's own output folder.
        static string PlayerDir => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Player", "bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0"));
    }
}
