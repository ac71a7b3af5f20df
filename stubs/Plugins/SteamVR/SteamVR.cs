// Stand-in for SteamVR's input (Valve.VR: SteamVR, SteamVR_Input, SteamVR_Input_Sources,
// SteamVR_Action_Vector2), written from this program's calls only. No headset or controller is
// attached here: every button reads released and every axis reads zero.
using UnityEngine;

namespace Valve.VR
{
    public enum SteamVR_Input_Sources { Any, LeftHand, RightHand }

    public class SteamVR_Action_Vector2
    {
        public Vector2 axis;
    }

    public class SteamVR
    {
        public static void Initialize() { }
    }

    public static class SteamVR_Input
    {
        public static bool GetState(string action, SteamVR_Input_Sources source) => false;
        public static bool GetStateDown(string action, SteamVR_Input_Sources source) => false;
        public static bool GetStateUp(string action, SteamVR_Input_Sources source) => false;
        public static float GetSingle(string action, SteamVR_Input_Sources source) => 0;
        public static T GetAction<T>(string action) where T : new() => new T();
    }
}
