using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;
using Zensatra.StandInServer;

namespace Zensatra.Tests
{
    // The avatars, voice, gestures, personal space and sounds, driven from the tablet page of
    // Players joined to room1; what each sees is read through the test host's "dump".
    public class AvatarPageTests
    {
        static Servers Start(out Player alice, out Player bob, params string[] aliceExtra)
        {
            var servers = PlayerTests.StartServers(out int http, out int https, out string dir);
            alice = new Player(http, https, dir, "alice", "room1", aliceExtra);
            bob = new Player(http, https, dir, "bob");
            Assert.True(alice.Met.Wait(TimeSpan.FromSeconds(120)) && bob.Met.Wait(TimeSpan.FromSeconds(60)), alice.Log + bob.Log);
            return servers;
        }

        // The first dump of what the player sees of the other that satisfies the condition.
        internal static JsonNode Sees(Player player, Func<JsonNode, bool> match, int seconds = 60)
        {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(250))
                if (player.Dump() is JsonNode d && d["remotes"].AsObject().FirstOrDefault().Value is JsonNode other && match(other)) return other;
            return null;
        }

        static JsonNode Until(Player player, Func<JsonNode, bool> match, int seconds = 30)
        {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(250))
                if (player.Dump() is JsonNode d && match(d)) return d;
            return null;
        }

        // Bob joins after Alice has set her nickname on the page; each sees the other's on the name tag.
        // Alice's new look (Set avatar, then Respawn avatar) reaches Bob's view of her and stays, nickname and all.
        [Fact]
        public void NicknamesShowOnTheOthersNameTagsAlsoForALateJoiner()
        {
            using var servers = PlayerTests.StartServers(out int http, out int https, out string dir);
            using var alice = new Player(http, https, dir, "alice");
            Assert.NotNull(alice.Next(l => l.StartsWith("SceneManager: Loading scene completed (Lobby)"), 120));
            alice.Send("Set nickname", "{\"value\":\"Alice A\"}");
            Thread.Sleep(1000);
            using var bob = new Player(http, https, dir, "bob");
            Assert.True(bob.Met.Wait(TimeSpan.FromSeconds(120)), bob.Log);
            Assert.NotNull(Sees(bob, o => (string)o["nick"] == "Alice A" && (bool)o["tag"]));
            bob.Send("Set nickname", "{\"value\":\"Bob B\"}");
            Assert.NotNull(Sees(alice, o => (string)o["nick"] == "Bob B" && (bool)o["tag"]));
            alice.Send("Set avatar", "{\"PresetName\":\"NewLook\",\"ConfigVersion\":2,\"Base\":{\"Type\":\"Base\",\"AssetName\":\"PlaceholderBase\"},\"Assets\":[],\"Colors\":[],\"ShapeJoints\":[],\"BlendShapes\":[]}");
            alice.Send("Respawn avatar");
            Func<JsonNode, bool> newLook = o => ((string)o["model"]).Contains("NewLook") && (string)o["nick"] == "Alice A" && (bool)o["tag"];
            Assert.NotNull(Sees(bob, newLook));
            // Bob's view of her keeps the new look and her nickname: it is not built again.
            for (var until = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < until; Thread.Sleep(250)) Assert.True(newLook(Sees(bob, _ => true)));
        }

        // A 48 kHz mono WAV of a 440 Hz tone, sounding in the first toneSamples of every period.
        static string ToneWav(int period, int toneSamples)
        {
            string wav = Path.Combine(Path.GetTempPath(), "tone-" + Guid.NewGuid().ToString("N") + ".wav");
            var data = Enumerable.Range(0, period).SelectMany(i => BitConverter.GetBytes((short)(i < toneSamples ? 16000 * Math.Sin(2 * Math.PI * 440 * i / 48000) : 0))).ToArray();
            using (var w = new BinaryWriter(File.Create(wav)))
            {
                w.Write("RIFF"u8.ToArray()); w.Write(36 + data.Length); w.Write("WAVEfmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
                w.Write(48000); w.Write(96000); w.Write((short)2); w.Write((short)16); w.Write("data"u8.ToArray()); w.Write(data.Length); w.Write(data);
            }
            return wav;
        }

        // Alice speaks a 440 Hz tone: Bob's avatar of her is marked speaking, its name tag takes the
        // speaking color, its mouth moves and Bob hears the tone; a stall shows her lag tag until she
        // talks again; when she mutes from the page her avatar's mouth rests.
        [Fact]
        public void SpeakersAvatarIsMarkedSpeakingMovesItsMouthAndRestsWhenMuted()
        {
            using var servers = Start(out var alice, out var bob, "UNITY_MICROPHONE_WAV=" + ToneWav(48000, 48000));
            using (alice) using (bob)
            {
                Assert.NotNull(Sees(bob, o => (bool)o["speaking"] && (bool)o["tagSpeaking"] && (float)o["mouth"] > 0));
                Assert.NotNull(Until(bob, d => (float)d["pitch"] is > 420 and < 460));
                // Alice's process stalls: Bob's name tag of her turns to the lag tag, and back when she talks again.
                System.Diagnostics.Process.Start("kill", $"-STOP {alice.Process.Id}").WaitForExit();
                Assert.NotNull(Sees(bob, o => !(bool)o["tag"], 15));
                System.Diagnostics.Process.Start("kill", $"-CONT {alice.Process.Id}").WaitForExit();
                Assert.NotNull(Sees(bob, o => (bool)o["speaking"] && (bool)o["tag"], 15));
                alice.Send("Toggle microphone");
                Assert.NotNull(Sees(bob, o => !(bool)o["speaking"] && (float)o["mouth"] == 0, 10));
            }
        }

        // Speech with short pauses (a quarter second of tone, 0.4 s quiet) keeps Alice speaking: each
        // loud frame holds it for another second.
        [Fact]
        public void SpeakingHoldsThroughShortPauses()
        {
            using var servers = PlayerTests.StartServers(out int http, out int https, out string dir);
            using var alice = new Player(http, https, dir, "alice", "room1", "UNITY_MICROPHONE_WAV=" + ToneWav(31200, 12000));
            Assert.NotNull(alice.Next(l => l == "mic speaking True", 120));
            Thread.Sleep(12000);
            Assert.DoesNotContain("mic speaking False", alice.Log);
        }

        // With the gesture menu on, Alice's Applause plays on her avatar (her animator off) and on
        // Bob's avatar of her, and ends on both.
        [Fact]
        public void GesturePlaysOnTheSenderAndTheOtherSeesIt()
        {
            using var servers = Start(out var alice, out var bob);
            using (alice) using (bob)
            {
                Thread.Sleep(3000);
                alice.Send("Set Gesture mode", "{\"value\":true}");
                alice.Send("Activate gesture", "{\"value\":\"Applause\"}");
                Assert.NotNull(Until(alice, d => (string)d["gesture"] == "Applause" && (bool)d["animator"] == false, 10));
                Assert.NotNull(Sees(bob, o => (string)o["gesture"] == "Applause", 10));
                Assert.NotNull(Until(alice, d => d["gesture"] == null && (bool)d["animator"], 10));
                Assert.NotNull(Sees(bob, o => o["gesture"] == null, 10));
            }
        }

        // Both stand at the origin: Bob's personal space hides Alice; regrouped around Bob, she is
        // far enough to be shown.
        [Fact]
        public void PersonalSpaceHidesANearAvatarAndShowsAFarOne()
        {
            using var servers = Start(out var alice, out var bob);
            using (alice) using (bob)
            {
                Assert.NotNull(Sees(bob, o => (bool)o["visible"]));
                bob.Send("Set personal space", "{\"value\":true}");
                Assert.NotNull(Sees(bob, o => !(bool)o["visible"], 10));
                bob.Send("Regroup");
                Assert.NotNull(Sees(bob, o => (bool)o["visible"], 10));
            }
        }

        // The page's volume levels are answered, changed (also in voice-only mode) and kept; an
        // offered display size answers its refresh rates; a changed rate is reverted.
        [Fact]
        public void VolumesAnswerChangeAndPersist()
        {
            using var servers = PlayerTests.StartServers(out int http, out int https, out string dir);
            using var alice = new Player(http, https, dir, "alice");
            Assert.NotNull(alice.Next(l => l.StartsWith("Tablet::OnTabletInitialized"), 90));
            alice.Send("Get all volumes");
            Assert.Equal(1f, (float)alice.Posted("Tool volume changed")["value"]);
            alice.Send("Set voice comm", "{\"value\":true}");
            alice.Send("Change volume level", "{\"name\":\"ToolVolume\",\"level\":0.25}");
            Assert.Equal(0.25f, (float)alice.Posted("Tool volume changed")["value"]);
            alice.Send("Change display resolution", "{\"value\":\"1920 x 1080\"}");
            var display = alice.Posted("Current display settings");
            var rates = display["availableRefreshRates"].AsArray().Select(r => (string)r).ToArray();
            Assert.NotEmpty(rates);
            Assert.Contains((string)display["currentRefreshRate"], rates);
            alice.Send("Change display refresh rate", "{\"value\":\"144Hz\"}");
            Assert.Equal("144", (string)alice.Posted("Current display settings")["currentRefreshRate"]);
            alice.Send("Revert display settings");
            Assert.Equal((string)display["currentRefreshRate"], (string)alice.Posted("Current display settings")["currentRefreshRate"]);
            alice.Send("Quit");
            Assert.True(alice.Process.WaitForExit(30000), alice.Log);
            Assert.DoesNotContain("[Exception]", alice.Log);
            var prefs = JsonNode.Parse(File.ReadAllText(Path.Combine(alice.DataDir, "PlayerPrefs.json")));
            Assert.Equal(0.25f, (float)prefs["Volume.UI"]["f"]);
            Assert.Equal(0, (int)prefs["Volume.VoipOnlyOn"]["i"]);
        }

        [Fact]
        public void TriggerAudioPlaysItsSound()
        {
            using var servers = PlayerTests.StartServers(out int http, out int https, out string dir);
            using var alice = new Player(http, https, dir, "alice");
            Assert.NotNull(alice.Next(l => l.StartsWith("SceneManager: Loading scene completed (Lobby)"), 120));
            alice.Send("Trigger audio", "{\"UIAudioMessage\":\"Tools/Help/Press\"}");
            Assert.NotNull(Until(alice, d => d["sounds"].AsArray().Any(s => (string)s == "Tools/Help/Press(Clone)"), 10));
        }

        // Alice has the stand-in headset (UNITY_XR_HEADSET=1). Toggle VR starts XR: her page and Bob
        // learn she is in VR; her headset and right controller move her head and hand, and Bob sees
        // them; the tablet opens at the tablet pivot; with the pointer tool in her right hand (the
        // test does the grab, which needs the engine's physics) its trigger turns her laser on, also
        // on Bob's view of her hand, and off on release; the thumbstick turns her rig by the snap turn
        // step. Toggled again she is on the desktop. Bob, with no headset, fails to start XR as before.
        [Fact]
        public void VRModeRunsOnTheStandInHeadsetAndIsSeenByTheOther()
        {
            using var servers = Start(out var alice, out var bob, "UNITY_XR_HEADSET=1");
            using (alice) using (bob)
            {
                Assert.NotNull(alice.Next(l => l.StartsWith("SceneManager: Loading scene completed (Lobby)"), 60));
                static bool Mode(string line, bool vr) => line.StartsWith("page< ") && line.Contains("VR mode status changed") && line.Contains(vr ? "true" : "false");
                static string Value(Player p, string type, string member) => ObjectPageTests.Show(p, type, member)?.Split(' ', 4)[3];
                static bool Near(JsonNode pose, string b) => b.Trim('(', ')').Split(", ").Select((x, i) => Math.Abs(float.Parse(x) - (float)pose[i])).All(d => d < 0.02f);
                const string rig = "Zensatra.Input.VRInput", pointer = "Zensatra.Tools.Pointing";
                alice.Send("Toggle VR");
                Assert.NotNull(alice.Next(l => Mode(l, true), 30));
                Assert.NotNull(bob.Next(l => l.StartsWith("RemoteClients::UpdateMode:") && l.EndsWith("mode Vr"), 30));
                alice.Do("xr Head pose 0.3,1.6,0.2");
                alice.Do("xr RightHand pose 0.4,1.1,0.5");
                Assert.NotNull(ObjectPageTests.Poll(alice, rig, "Head.localPosition", "(0.30, 1.60, 0.20)"));
                Assert.NotNull(ObjectPageTests.Poll(alice, rig, "RightController.transform.localPosition", "(0.40, 1.10, 0.50)"));
                Assert.DoesNotContain("Initializing XR Failed", alice.Log);
                string head = Value(alice, rig, "Head.position"), hand = Value(alice, rig, "RightHand.position");
                Assert.NotNull(Sees(bob, o => Near(o["head"], head) && Near(o["hand"], hand), 20));

                alice.Send("Open tablet");
                Assert.NotNull(ObjectPageTests.Poll(alice, "Zensatra.JalnoRel.UI.Tablet", "grabTransform.position", Value(alice, "Zensatra.UI.VR.VRUI", "tabletPivot.position")));

                alice.Do("call Zensatra.UI.GrabbableVRTool TryGrab - RightController");
                alice.Do("xr RightHand Trigger 1");
                Assert.NotNull(ObjectPageTests.Poll(alice, pointer, "PointerRenderer.enabled", "True"));
                Assert.NotNull(Sees(bob, o => (float)o["laser"] == 100, 20));
                alice.Do("xr RightHand Trigger 0");
                Assert.NotNull(ObjectPageTests.Poll(alice, pointer, "PointerRenderer.enabled", "False"));
                Assert.NotNull(Sees(bob, o => (float)o["laser"] == 0, 20));
                Assert.NotNull(ObjectPageTests.Poll(bob, "Zensatra.Avatars.Tools.LaserPointing", "LaserRenderer.enabled", "False"));

                alice.Do("xr RightHand Primary2DAxis 1,0");
                Assert.NotNull(ObjectPageTests.Poll(alice, rig, "transform.eulerAngles.y", null, 20, y => Math.Abs(float.Parse(y) - 30) < 0.01f));
                Assert.Equal("0", Value(alice, rig, "leftControllerEvents.Horizontal"));

                alice.Send("Toggle VR");
                Assert.NotNull(alice.Next(l => Mode(l, false), 30));
                bob.Send("Toggle VR");
                Assert.NotNull(bob.Next(l => l.Contains("Initializing XR Failed"), 30));
                Assert.DoesNotContain("[Exception]", alice.Log);
            }
        }

        // The licence query is refused by the server: Speech Graphics stays off, cleanly.
        [Fact]
        public void SpeechGraphicsStaysOffWhenTheLicenceIsRefused()
        {
            using var servers = PlayerTests.StartServers(out int http, out int https, out string dir);
            using var alice = new Player(http, https, dir, "alice");
            Assert.NotNull(alice.Next(l => l.Contains("SGManager::Start: License string fetch error: No licence is issued"), 90));
            Assert.NotNull(alice.Next(l => l.StartsWith("SceneManager: Loading scene completed (Lobby)"), 120));
            Assert.DoesNotContain("SGManager::Start: Trying to initialize", alice.Log);
            Assert.DoesNotContain("[Exception]", alice.Log);
        }
    }
}
