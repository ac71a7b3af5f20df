using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Zensatra.Platforms;

namespace Zensatra.Tests
{
    // The desktop controls, run from the stand-in keyboard and mouse of alice's Player (the test
    // host's "input"); what bob sees of her is read through the test host's "dump".
    public class DesktopTests
    {
        // Where bob sees a part of her: x, y, z, pitch, yaw.
        static float[] Pose(JsonNode o, string part) => o[part].AsArray().Select(v => (float)v).ToArray();

        // A right click on the clock in front of her opens its context menu; 2 mutes her; Esc turns
        // on mouse look; holding Vertical walks her forward, her head at eye height above her root;
        // Mouse X and Y turn her root and pitch her head up to its limit, as bob sees her.
        [Fact]
        public void KeyboardAndMouseOpenTheContextMenuMuteWalkAndTurn()
        {
            using var servers = PlayerTests.StartServers(out int http, out int https, out string dir);
            using var alice = new Player(http, https, dir, "alice");
            using var bob = new Player(http, https, dir, "bob");
            foreach (var p in new[] { alice, bob }) Assert.NotNull(p.Next(l => l.StartsWith("SceneManager: Loading scene completed (Lobby)"), 120));
            Assert.True(alice.Met.Wait(30000) && bob.Met.Wait(30000), alice.Log);

            alice.Do("scene Zensatra.Tests.PointerRaycaster Raycaster");
            alice.Send("Spawn object", "{\"id\":\"clock\"}");
            Assert.NotNull(ObjectPageTests.Poll(alice, "Zensatra.UI.ClockDisplay", "name", "clock(Clone)"));
            foreach (var input in new[] { "mousePosition 960,540,0", "Mouse1 down", "Mouse1 up" }) alice.Do("input " + input);
            Assert.True((string)alice.Posted("Open context menu", 20)?["header"] == "clock(Clone)", alice.Log);

            foreach (var input in new[] { "Alpha2 down", "Alpha2 up" }) alice.Do("input " + input);
            Assert.False((bool?)alice.Posted("Microphone status changed", 10)?["value"] ?? true);

            foreach (var input in new[] { "Escape down", "Escape up", "Vertical 1" }) alice.Do("input " + input);
            Assert.NotNull(AvatarPageTests.Sees(bob, o => Pose(o, "root")[2] > 1, 20));
            alice.Do("input Vertical 0");
            Assert.NotNull(AvatarPageTests.Sees(bob, o => Pose(o, "root") is var r && Pose(o, "head") is var h
                && MathF.Abs(h[0] - r[0]) + MathF.Abs(h[1] - r[1] - 1.5f) + MathF.Abs(h[2] - r[2]) < 0.01f, 10));

            foreach (var input in new[] { "Mouse X 1", "Mouse Y 1" }) alice.Do("input " + input);
            Assert.NotNull(AvatarPageTests.Sees(bob, o => Pose(o, "root")[4] is > 10 and < 350 && Pose(o, "head")[3] is > 279.9f and < 281, 20));
            foreach (var input in new[] { "Mouse X 0", "Mouse Y 0" }) alice.Do("input " + input);
        }
    }

    // The space's raycaster (the engine stand-in's find nothing): the objects whose enabled colliders'
    // bounding spheres the pointer's ray from the desktop event camera passes through, nearest first.
    public class PointerRaycaster : BaseRaycaster
    {
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var ray = KBAMPlatform.EventCamera.ScreenPointToRay(eventData.position);
            foreach (var c in FindObjectsOfType<Collider>().Where(c => c.enabled))
            {
                var to = c.bounds.center - ray.origin;
                float d = Vector3.Dot(to, ray.direction);
                if (d > 0 && (to - ray.direction * d).magnitude <= c.bounds.extents.magnitude) resultAppendList.Add(new RaycastResult { gameObject = c.gameObject, distance = d });
            }
        }
    }
}
