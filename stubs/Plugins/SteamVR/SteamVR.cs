// Stand-in for SteamVR's input (Valve.VR: SteamVR, SteamVR_Input, SteamVR_Input_Sources,
// SteamVR_Action_Vector2), written from this program's calls only. Its actions read the controllers
// of the XR stand-in's headset (UnityEngine.XR.XRHeadset): an action is bound to the control of its
// name ("Trigger", "Grip", "Primary2DAxis", ...) on the source's hand, on either hand for Any (the
// one pushed further). With no headset attached every button reads released and every axis zero.
using UnityEngine;
using UnityEngine.XR;

namespace Valve.VR
{
    public enum SteamVR_Input_Sources { Any, LeftHand, RightHand }

    public class SteamVR_Action_Vector2
    {
        public Vector2 axis;
        internal string name;
        public Vector2 GetAxis(SteamVR_Input_Sources source) => SteamVR_Input.Read(name, source);
    }

    public class SteamVR
    {
        public static void Initialize() { }
    }

    public static class SteamVR_Input
    {
        internal static Vector2 Read(string action, SteamVR_Input_Sources source, bool lastFrame = false)
        {
            Vector2 left = XRHeadset.Control(XRNode.LeftHand, action, lastFrame), right = XRHeadset.Control(XRNode.RightHand, action, lastFrame);
            return source == SteamVR_Input_Sources.LeftHand || source == SteamVR_Input_Sources.Any && left.sqrMagnitude > right.sqrMagnitude ? left : right;
        }

        public static bool GetState(string action, SteamVR_Input_Sources source) => Read(action, source) != Vector2.zero;
        public static bool GetStateDown(string action, SteamVR_Input_Sources source) => GetState(action, source) && Read(action, source, true) == Vector2.zero;
        public static bool GetStateUp(string action, SteamVR_Input_Sources source) => !GetState(action, source) && Read(action, source, true) != Vector2.zero;
        public static float GetSingle(string action, SteamVR_Input_Sources source) => Read(action, source).x;
        public static T GetAction<T>(string action) where T : new()
        {
            var read = new T();
            if (read is SteamVR_Action_Vector2 vector) { vector.name = action; vector.axis = Read(action, SteamVR_Input_Sources.Any); }
            return read;
        }
    }
}
