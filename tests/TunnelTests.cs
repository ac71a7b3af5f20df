using System;
using Xunit;

namespace Zensatra.Tests
{
    public class TunnelTests
    {
        // Alice starts at home, sets force tunneling on her page and joins room1: her session runs
        // through the RTC pipe page to the session server; Bob joins directly, and each sees the other.
        [Fact]
        public void TunnelledPlayerJoinsAndMeetsADirectOne()
        {
            using var servers = PlayerTests.StartServers(out int http, out int https, out string dir);
            using var alice = new Player(http, https, dir, "alice", "null");
            using var bob = new Player(http, https, dir, "bob");
            Assert.NotNull(alice.Next(l => l.StartsWith("SceneManager: Loading scene completed (home_space)"), 120));
            alice.Send("Set force tunneling", "{\"value\":true}");
            alice.Send("Join space", SpaceTests.Join(servers.Options.Spaces[0], false));
            Assert.True(alice.Joined.Wait(TimeSpan.FromSeconds(90)), alice.Log);
            Assert.True(bob.Joined.Wait(TimeSpan.FromSeconds(90)), bob.Log);
            Assert.Contains("Starting WebRTC tunnel with channel name", alice.Log);
            Assert.True(alice.Met.Wait(TimeSpan.FromSeconds(30)), alice.Log);
            Assert.True(bob.Met.Wait(TimeSpan.FromSeconds(30)), bob.Log);
        }
    }
}
