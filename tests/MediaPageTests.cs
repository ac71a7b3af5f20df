using System;
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace Zensatra.Tests
{
    // Shared media driven from the tablet page, with two Players.
    public class MediaPageTests
    {
        static string Json(object args) => JsonSerializer.Serialize(args);

        // Both Players in room1's scene with their tablets up; the id of Alice's tablet view (her
        // tablet page's own web panel, whose content WebControl.* addresses). The space's scene
        // loads after the join, and a scene load ends a running presentation locally.
        static string Meet(Player alice, Player bob)
        {
            var tablet = alice.Next(l => l.StartsWith("Tablet::OnTabletInitialized: "), 90)?.Substring(29);
            foreach (var p in new[] { alice, bob })
                Assert.NotNull(p.Next(l => l.StartsWith("SceneManager: Loading scene completed (Lobby)"), 120));
            Assert.True(alice.Met.Wait(TimeSpan.FromSeconds(90)), alice.Log);
            Assert.True(bob.Met.Wait(TimeSpan.FromSeconds(90)), bob.Log);
            return tablet;
        }

        // A page opened and presented by Alice is shown at the same URL by Bob, and her next page
        // follows; presenting an unknown panel is refused.
        [Fact]
        public void PresentedPageIsShownAndFollowed()
        {
            using var servers = PlayerTests.StartServers(out int http, out int https, out string dir);
            using var alice = new Player(http, https, dir, "alice");
            using var bob = new Player(http, https, dir, "bob");
            var id = Meet(alice, bob);
            alice.Send("WebControl.SetPresentationActive", Json(new { instanceId = "999", active = true }));
            Assert.NotNull(alice.Next(l => l.Contains("Uknown instanceId 999")));
            string one = $"http://127.0.0.1:{http}/one.html", two = $"http://127.0.0.1:{http}/two.html";
            alice.Send("WebControl.OpenUrl", Json(new { instanceId = id, url = one }));
            Assert.Equal(one, (string)alice.Posted("WebControl.SetState")?["state"]?["url"]);
            alice.Send("WebControl.SetPresentationActive", Json(new { instanceId = id, active = true }));
            Assert.NotNull(bob.Next(l => l.StartsWith("WebView::JoinPresentation") && l.Contains(one)));
            alice.Send("WebControl.OpenUrl", Json(new { instanceId = id, url = two }));
            Assert.NotNull(alice.Posted("WebControl.SetState"));
            Assert.True(SpinWait.SpinUntil(() => bob.Urls()?.Contains(two) == true, 30000), bob.Log);
        }

        // A video opened and presented by Alice plays for Bob; her pause and seek reach both; a
        // request for an unknown player is refused.
        [Fact]
        public void PresentedVideoPlaysPausesAndSeeksForBoth()
        {
            using var servers = PlayerTests.StartServers(out int http, out int https, out string dir);
            using var alice = new Player(http, https, dir, "alice");
            using var bob = new Player(http, https, dir, "bob");
            Meet(alice, bob);
            string url = $"http://127.0.0.1:{http}/film.mp4";
            alice.Send("VideoPlayer.OpenView", Json(new { url, inventoryItemId = "film1", playing = true, volume = 1, playbackRate = 1, presenting = true }));
            var id = (string)alice.Posted("VideoPlayer.SetState")?["instanceId"];
            Assert.NotNull(bob.Next(l => l.StartsWith("VideoPlayer::Open: " + url + ",")));
            Assert.NotNull(bob.Next(l => l.StartsWith("VideoPlayer::Open: CanPlay")));
            Assert.NotNull(bob.Next(l => l == "VideoPlayer::Play"));
            alice.Send("VideoPlayer.MetadataRequest", Json(new { instanceId = "999" }));
            Assert.NotNull(alice.Next(l => l.Contains("Video::MetadataRequest: Video 999 not found!")));
            alice.Send("VideoPlayer.Pause", Json(new { instanceId = id }));
            Assert.NotNull(alice.Next(l => l == "VideoPlayer::Pause"));
            // Bob pauses on the presenter's paused state (his own Open paused before he played).
            Assert.NotNull(bob.Next(l => l.StartsWith("VideoPlayer::QueueExternalState:")));
            Assert.Equal("IsPaused True", bob.Next(l => l.StartsWith("IsPaused ")));
            Assert.NotNull(bob.Next(l => l == "VideoPlayer::Pause"));
            alice.Send("VideoPlayer.Seek", Json(new { instanceId = id, time = 30.0, commit = true }));
            Assert.NotNull(alice.Next(l => l == "VideoPlayer::Seek: Time 30"));
            Assert.NotNull(bob.Next(l => l == "VideoPlayer::Seek: Time 30"));
        }

        // A document opened and presented by Alice is shown by Bob; importing into an unknown
        // document is refused.
        [Fact]
        public void PresentedDocumentIsShown()
        {
            using var servers = PlayerTests.StartServers(out int http, out int https, out string dir);
            using var alice = new Player(http, https, dir, "alice");
            using var bob = new Player(http, https, dir, "bob");
            Meet(alice, bob);
            alice.Send("Document.OpenView", Json(new { inventoryItemId = "item1", objectId = "object1", sessionId = "session1", documentType = 1, sharing = false }));
            var id = alice.Next(l => l.StartsWith("Document::OnControlWebViewInitialized:"))?.Split("controlId ")[1];
            alice.Send("Document.Import", Json(new { instanceId = "999", teamId = "team1", url = $"http://127.0.0.1:{http}/a.png" }));
            Assert.NotNull(alice.Next(l => l.Contains("Document::Import: Instance 999 not found!")));
            alice.Send("Document.SetPresentationActive", Json(new { instanceId = id, active = true }));
            Assert.Equal(true, (bool?)alice.Posted("Document.SetState")?["sharing"]);
            Assert.NotNull(bob.Next(l => l.StartsWith("WebView::JoinPresentation") && l.Contains("objectId=object1")));
            // An image imported from the document lands in the team's stored files.
            var objects = Directory.CreateDirectory(Path.Combine(dir, "server", "objects")).FullName;
            File.WriteAllBytes(Path.Combine(objects, "a.png"), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
            using var client = new HttpClient();
            var url = JsonNode.Parse(client.PostAsync($"http://127.0.0.1:{http}/api/upload-file", new StringContent(Json(new { sessionStatePath = "a.png", urlType = "getObject" })))
                .Result.Content.ReadAsStringAsync().Result)["fileUrl"];
            alice.Send("Document.Import", Json(new { instanceId = id, teamId = "team1", url = (string)url }));
            Assert.NotNull(alice.Posted("Document.ImportComplete"));
            Assert.Single(Directory.GetFiles(Path.Combine(objects, "team1"), "*.png", SearchOption.AllDirectories));
        }

        // A downloaded file imported into the team's files lands in the stand-in server's team
        // files, its progress posted to the page; an empty team id is refused.
        [Fact]
        public void ImportedFileLandsInTeamFiles()
        {
            using var servers = PlayerTests.StartServers(out int http, out int https, out string dir);
            using var alice = new Player(http, https, dir, "alice");
            using var bob = new Player(http, https, dir, "bob");
            var id = Meet(alice, bob);
            var file = Path.Combine(dir, "notes.txt");
            File.WriteAllText(file, "hello");
            alice.Send("WebControl.ImportDownloadedFile", Json(new { instanceId = id, fileUrl = file, importToFiles = true, teamId = "", serverKey = "" }));
            Assert.Equal("Missing team ID", (string)alice.Posted("WebControl.SetImportState")?["state"]?["error"]);
            alice.Send("WebControl.ImportDownloadedFile", Json(new { instanceId = id, fileUrl = file, importToFiles = true, teamId = "team1", serverKey = "" }));
            // ImportingToFiles (1) with its progress, then Finished (2).
            var progress = new System.Collections.Generic.List<int>();
            JsonNode state;
            while ((state = alice.Posted("WebControl.SetImportState")?["state"]) != null && (int)state["status"] == 1) progress.Add((int)state["filesImportProgress"]);
            Assert.Equal(2, (int?)state?["status"]);
            Assert.Contains(100, progress);
            Assert.Equal("hello", File.ReadAllText(Path.Combine(dir, "server", "objects", "teams", "team1", "notes.txt")));
        }
    }
}
