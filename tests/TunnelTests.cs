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
    public class TunnelTests
    {
        // Alice forces tunnelling (-ForceTunneling): her session runs through the RTC pipe page to
        // the session server; Bob joins directly, and each sees the other.
        [Fact]
        public void TunnelledPlayerJoinsAndMeetsADirectOne()
        {
            int http = ServerTests.FreePort(), https = ServerTests.FreePort(), session = ServerTests.FreePort();
            string dir = Path.Combine(Path.GetTempPath(), "tunnel-test-" + Guid.NewGuid().ToString("N"));
            using var servers = new Servers(new[] { "--http", $"{http}", "--https", $"{https}", "--session", $"{session}",
                "--key", File.ReadAllText(Path.Combine(PlayerDir, "Resources", "MQKey.txt")).Trim(),
                "--space", "room1,Room One,Lobby", "--files", Path.Combine(dir, "server") });
            using var alice = new Player(http, https, dir, "alice", "-ForceTunneling");
            using var bob = new Player(http, https, dir, "bob");
            Assert.True(alice.Joined.Wait(TimeSpan.FromSeconds(90)), alice.Log);
            Assert.True(bob.Joined.Wait(TimeSpan.FromSeconds(90)), bob.Log);
            Assert.Contains("Starting WebRTC tunnel with channel name", alice.Log);
            Assert.True(alice.Met.Wait(TimeSpan.FromSeconds(30)), alice.Log);
            Assert.True(bob.Met.Wait(TimeSpan.FromSeconds(30)), bob.Log);
        }

        sealed class Player : IDisposable
        {
            readonly Process process;
            readonly StringBuilder log = new StringBuilder();
            public readonly ManualResetEventSlim Joined = new ManualResetEventSlim(), Met = new ManualResetEventSlim();

            public Player(int http, int https, string dir, string name, params string[] extra)
            {
                using var client = new HttpClient();
                string token = (string)JsonNode.Parse(client.GetStringAsync($"http://127.0.0.1:{http}/sign-in?name={name}").GetAwaiter().GetResult())["id_token"];
                var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = PlayerDir };
                foreach (var a in new[] { Path.Combine(PlayerDir, "Player.dll"), "--frames", "3000", "-ZensatraBaseUrl", $"http://127.0.0.1:{http}",
                    "-AUTH0_Namespace", $"127.0.0.1:{https}", "-AUTH0_AppClientId", "zensatra-local", "--url", $"zensatra://session:room1/?token={token}" })
                    start.ArgumentList.Add(a);
                foreach (var a in extra) start.ArgumentList.Add(a);
                start.Environment["UNITY_PLAYER_DATA_DIR"] = Path.Combine(dir, name);
                start.Environment["UNITY_TRUST_LOOPBACK_TLS"] = "1";
                process = Process.Start(start);
                process.OutputDataReceived += (_, e) =>
                {
                    lock (log) log.AppendLine(e.Data);
                    if (e.Data?.StartsWith("SessionClient::SetClientId: New clientId") == true) Joined.Set();
                    if (e.Data?.StartsWith("RemoteClientList: New remote client") == true) Met.Set();
                };
                process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            public string Log { get { lock (log) return log.ToString(); } }

            public void Dispose()
            {
                if (!process.HasExited) process.Kill(true);
                process.Dispose();
            }
        }

        static string PlayerDir => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Player", "bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0"));
    }
}
