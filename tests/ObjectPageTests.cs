using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;
using Zensatra.StandInServer;

namespace Zensatra.Tests
{
    // The shared objects, drawing, notes, the camera and teleports, from the tablet page with two Players in room1: what alice does reaches bob.
    public class ObjectPageTests : IDisposable
    {
        readonly Servers servers;
        readonly Player alice, bob;
        readonly int http;
        readonly string dir;

        public ObjectPageTests()
        {
            servers = PlayerTests.StartServers(out http, out int https, out dir);
            alice = new Player(http, https, dir, "alice");
            bob = new Player(http, https, dir, "bob");
            foreach (var p in new[] { alice, bob })
                Assert.NotNull(p.Next(l => l.StartsWith("SceneManager: Loading scene completed (Lobby)"), 120));
            Assert.True(alice.Met.Wait(30000) && bob.Met.Wait(30000), alice.Log);
        }

        public void Dispose() { alice.Dispose(); bob.Dispose(); servers.Dispose(); }

        // The value of a member of each live object of the type, as bob's program finds it.
        internal static string Show(Player p, string type, string member)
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

        // A spawned clock reaches bob; moved with alice's gizmo shown, it arrives at its new place and
        // the editor closes without an exception; locked, bob cannot grab it; deleted, it and its web view go. An
        // unknown id spawns nothing.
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
            alice.Send("Close Object transform edit");
            Assert.NotNull(alice.Posted("Close Object transform edit", 20));
            Assert.DoesNotContain("[Exception]", alice.Log);
            alice.Send("Set Object transform lock", $"{{\"instanceId\":{id},\"locked\":true}}");
            Assert.NotNull(Poll(bob, "Zensatra.Tools.GrabbableObject", "IsGrabbable", "False"));
            Context("Zensatra.UI.ObjectContext", "Delete");
            Assert.NotNull(Poll(bob, "Zensatra.UI.ClockDisplay", "name", null));
            // Its web view goes with it.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => bob.Urls()?.Contains("ui=clock") == false, 20000), bob.Log);
        }

        const string NoteArgs = "{{\"content\":\"{0}\",\"fontStyle\":\"\",\"width\":0.15,\"height\":0.15,\"bgColor\":\"#FFFF00\",\"fontColor\":\"#000000\",\"fontSize\":1}}";

        // A note reaches bob; while alice edits it (her page gets Edit note) it is locked for bob,
        // whose context menu stays shut, and its new text arrives on release.
        [Fact]
        public void NoteIsSharedLockedWhileEditedAndUpdatedOnRelease()
        {
            const string note = "Zensatra.Network.Handlers.TextAnnotationAsset";
            alice.Send("Place note", string.Format(NoteArgs, "hello"));
            Assert.NotNull(Poll(bob, note, "Text", "hello"));
            Context("Zensatra.UI.ObjectContext", "Edit");
            var edit = alice.Posted("Edit note", 20);
            Assert.Equal("hello", (string)edit?["content"]);
            Assert.NotNull(Poll(bob, note, "lockIndicator.activeSelf", "True"));
            bob.Do("call Zensatra.UI.ObjectContext ShowContext");
            Assert.NotNull(bob.Next(l => l.Contains("No available actions for note"), 10));
            alice.Send("Place note", string.Format(NoteArgs, "bye"));
            alice.Send("Release note", $"{{\"instanceId\":{edit["instanceId"]}}}");
            Assert.NotNull(Poll(bob, note, "Text", "bye"));
            Assert.NotNull(Poll(bob, note, "lockIndicator.activeSelf", "False"));
        }

        // The 3D marker from the tablet draws a line that reaches bob; an unknown tool is reported.
        [Fact]
        public void StrokeReachesTheOther()
        {
            alice.Send("Change tool", "{\"name\":\"Laser\",\"state\":1,\"args\":{\"value\":\"\"}}");
            Assert.NotNull(alice.Next(l => l.Contains("Prefab for tool Laser not found!"), 20));
            alice.Send("Change tool", "{\"name\":\"3DMarker\",\"state\":1,\"args\":{\"value\":\"\"}}");
            Assert.NotNull(Poll(alice, "Zensatra.Tools.Drawing", "Name", "3DMarker"));
            alice.Do("call Zensatra.Tools.Drawing StartDrawing pen");
            foreach (var y in new[] { 2, 4 })
            {
                alice.Do($"call Zensatra.Tools.Drawing transform.Translate 0,{y},0");
                System.Threading.Thread.Sleep(500);
            }
            alice.Do("call Zensatra.Tools.Drawing StopDrawing");
            Assert.NotNull(Poll(bob, "Zensatra.Tools.DrawingLine", "points.Count", "2"));
        }

        // An imported image and model reach bob; the image goes when deleted, the model when
        // hidden, and comes back when shown again. A missing image is reported.
        [Fact]
        public void ImportedImageAndModelAreSharedDeletedAndHidden()
        {
            alice.Send("Import image", $"{{\"teamId\":\"team1\",\"fileUrl\":\"http://127.0.0.1:{http}/files/up/none.png\"}}");
            Assert.NotNull(alice.Next(l => l.Contains("Failed to download"), 20));
            var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
            alice.Send("Import image", $"{{\"teamId\":\"team1\",\"fileUrl\":\"{Upload("up/pic.png", png)}\"}}");
            Assert.NotNull(Poll(bob, "Zensatra.Objects.ImageAsset", "name", "image(Clone)"));
            Context("Zensatra.UI.ObjectContext", "Delete");
            Assert.NotNull(Poll(bob, "Zensatra.Objects.ImageAsset", "name", null));
            alice.Send("Import model", $"{{\"teamId\":\"team1\",\"fileUrl\":\"{Upload("up/box.obj", new byte[] { 118, 32, 48 })}\"}}");
            Assert.NotNull(Poll(bob, "Zensatra.Objects.ModelAsset", "name", "model(Clone)"));
            alice.Do("call Zensatra.Network.Handlers.DynamicObject SetPrivate");
            Assert.NotNull(Poll(bob, "Zensatra.Objects.ModelAsset", "name", null));
            alice.Do("call Zensatra.Network.Handlers.DynamicObject SetPublic");
            Assert.NotNull(Poll(bob, "Zensatra.Objects.ModelAsset", "name", "model(Clone)"));
            Assert.DoesNotContain("[Exception]", bob.Log + alice.Log);
        }

        // Take photo stores a JPEG in the team's files on the server and tells the page; taken
        // with no team, the page is told it failed.
        [Fact]
        public void TakePhotoUploadsAJpegToTeamFiles()
        {
            alice.Send("Take photo", "{\"value\":\"\"}");
            Assert.NotNull(alice.Next(l => l.StartsWith("page< ") && l.Contains("File upload status") && l.Contains("failed"), 30));
            alice.Send("Take photo", "{\"value\":\"team1\"}");
            Assert.NotNull(alice.Next(l => l.StartsWith("page< ") && l.Contains("File upload status") && l.Contains("complete"), 30));
            var photo = Directory.GetFiles(Path.Combine(dir, "server"), "*.jpg", SearchOption.AllDirectories).Single();
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(photo).Take(2));
        }

        // Going to a location in a space with no markers does nothing; alice goes alone to a marker
        // of the space's scene; Regroup brings bob round her; a group teleport to another marker moves both.
        [Fact]
        public void GoToLocationAndRegroupMoveBoth()
        {
            const string root = "Zensatra.Managers.InputManager";
            alice.Send("Go to location", "{\"name\":\"desk\",\"group\":false}");
            Assert.Null(alice.Next(l => l.Contains("Exception"), 3));
            alice.Do("scene Zensatra.Objects.TeleportMarker Desk name=desk position=10,0,0");
            alice.Do("scene Zensatra.Objects.TeleportMarker Hall name=hall position=-10,0,0");
            alice.Send("Go to location", "{\"name\":\"desk\",\"group\":false}");
            Assert.NotNull(Poll(alice, root, "CurrentRoot.position.x", "10"));
            Assert.NotNull(Poll(bob, root, "CurrentRoot.position.x", "0"));
            alice.Send("Regroup");
            Assert.NotNull(Poll(bob, root, "CurrentRoot.position.x", null, 20, x => float.Parse(x) > 5));
            alice.Send("Go to location", "{\"name\":\"hall\",\"group\":true}");
            Assert.NotNull(Poll(alice, root, "CurrentRoot.position.x", "-10"));
            Assert.NotNull(Poll(bob, root, "CurrentRoot.position.x", null, 20, x => float.Parse(x) < -5));
        }

        // A scene's trigger and material colour, set by alice, reach bob: the trigger hides the
        // switch, the lamp takes the colour.
        [Fact]
        public void SceneTriggerAndMaterialColourReachTheOther()
        {
            foreach (var p in new[] { alice, bob })
            {
                p.Do("scene Zensatra.Network.Handlers.NetworkTriggerBool Switch Name=Lamp.On OnBoolTrigger=SetActive");
                p.Do("scene Zensatra.Network.NetworkIdentity+UnityEngine.MeshRenderer+Zensatra.Network.Handlers.NetworkMaterialColor Lamp SceneId=7");
            }
            foreach (var p in new[] { alice, bob }) Assert.NotNull(Poll(p, "Zensatra.Network.NetworkIdentity", "IsReady", "True"));
            alice.Do("call Zensatra.Network.Handlers.NetworkTriggerBool TriggerBool False");
            Assert.NotNull(Poll(bob, "Zensatra.Network.Handlers.NetworkTriggerBool", "name", null));
            alice.Do("call Zensatra.Tools.MaterialColor SetColor 0,0.5,0 True");
            Assert.NotNull(Poll(bob, "Zensatra.Tools.MaterialColor", "Color.g", "0.5"));
        }

        // A whiteboard's 2D stroke, painted by alice's desktop brush, reaches bob's board, and bob's
        // reaches alice's; its snapshot is stored as a PNG in the team's files (its notice shown on the board).
        [Fact]
        public void WhiteboardStrokeReachesTheOtherAndSnapshotIsStored()
        {
            alice.Send("Spawn object", "{\"id\":\"whiteboard\"}");
            Assert.NotNull(Poll(bob, "Zensatra.Objects.PaintingCanvas", "name", "whiteboard(Clone)"));
            Assert.NotNull(Poll(alice, "Zensatra.Objects.WhiteboardDesktopBrush", "name", "DesktopInput"));
            foreach (var x in new[] { "0.25", "0.75" }) alice.Do($"call Zensatra.Objects.WhiteboardDesktopBrush PaintPosition {x},0.5");
            Assert.NotNull(Poll(bob, "Zensatra.Objects.PaintingCanvas", "_cachedBrushParameters.m02", "0.75"));
            bob.Do("call Zensatra.Objects.WhiteboardDesktopBrush PaintPosition 0.5,0.5");
            Assert.NotNull(Poll(alice, "Zensatra.Objects.PaintingCanvas", "_cachedBrushParameters.m02", "0.5"));
            alice.Do("call Zensatra.Objects.PaintingCanvas WhiteboardScreenshot");
            var request = alice.Posted("Request team ID", 20);
            alice.Send("Team ID response", $"{{\"requestId\":\"{request?["value"]}\",\"teamId\":\"team1\"}}");
            Assert.NotNull(Poll(alice, "Zensatra.Objects.PaintingCanvas", "screenshotModal.activeSelf", "True"));
            var png = Directory.GetFiles(Path.Combine(dir, "server"), "Whiteboard_*.png", SearchOption.AllDirectories).Single();
            Assert.Equal(new byte[] { 0x89, 0x50 }, File.ReadAllBytes(png).Take(2));
        }

        // The web whiteboard's drawing is the page host's: alice spawns the board, whose view loads
        // the entry point; her page forwards to its editor URL, and bob's copy loads that same editor.
        [Fact]
        public void WebWhiteboardEditorReachesTheOther()
        {
            const string board = "Zensatra.Tools.CanvasWebViewController", editor = "https://whiteboard.internal.example/?editorId=1";
            alice.Send("Spawn object", "{\"id\":\"webwhiteboard\"}");
            Assert.NotNull(Poll(bob, "Zensatra.Tools.WebViewWhiteboard", "identity.CreationMethod", "CreatedAfterJoining"));
            Assert.NotNull(Poll(alice, board, "WebView.Url", "https://whiteboard.internal.example"));
            alice.Do($"call {board} WebView.LoadUrl {editor}");
            Assert.NotNull(Poll(bob, board, "WebView.Url", editor));
        }

        // Asks until bob's value is the one expected (null: no such object left).
        internal static string Poll(Player p, string type, string member, string value, int seconds = 20, Func<string, bool> test = null)
        {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; System.Threading.Thread.Sleep(300))
            {
                var line = Show(p, type, member);
                if (test != null ? line != null && test(line.Split(' ')[^1]) : value == null ? line == null : line?.EndsWith(" " + value) == true) return line ?? "none";
            }
            return null;
        }
    }
}
