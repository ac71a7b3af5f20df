// Stand-in for Unity's XR module, XR Plug-in Management, the XR Interaction Toolkit and the Input System,
// written from this program's calls only. A stand-in headset with two controllers (XRHeadset) is connected
// only when the setting UNITY_XR_HEADSET is 1; else no headset or controller is ever connected or tracked.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode { LeftEye, RightEye, CenterEye, Head, LeftHand, RightHand, GameController, TrackingReference, HardwareTracker }
    // The stand-in headset and its two controllers, a device at each of the nodes Head, LeftHand and
    // RightHand, connected when UNITY_XR_HEADSET is 1 and tracked while the XR subsystems run. Each has
    // a pose, and a controller has controls named by their usages ("Trigger", "Grip", "MenuButton",
    // "Primary2DAxis", "Primary2DAxisClick", ...), each an axis value (a button reads pressed when not
    // zero). A caller moves and presses them through SetPose and SetControl; a control set during a
    // frame is read from the next frame on, as the engine reads its devices at a frame's start.
    public static class XRHeadset
    {
        public static bool Connected { get; } = Environment.GetEnvironmentVariable("UNITY_XR_HEADSET") == "1";
        internal static readonly XRNode[] Nodes = { XRNode.Head, XRNode.LeftHand, XRNode.RightHand };
        internal static bool Running { get; private set; }
        static readonly Dictionary<XRNode, (Vector3 position, Quaternion rotation)> poses = new Dictionary<XRNode, (Vector3, Quaternion)>();
        static Dictionary<(XRNode, string), Vector2> set = new Dictionary<(XRNode, string), Vector2>(), current = new Dictionary<(XRNode, string), Vector2>(), previous = current;

        internal static string Name(XRNode node) => node == XRNode.Head ? "Stand-in Headset" : $"Stand-in Controller {(node == XRNode.LeftHand ? "Left" : "Right")}";
        internal static XRNodeState State(XRNode node) => new XRNodeState { nodeType = node, tracked = Running, pose = Pose(node) };
        internal static (Vector3 position, Quaternion rotation) Pose(XRNode node) => Running && poses.TryGetValue(node, out var p) ? p : (Vector3.zero, Quaternion.identity);

        public static void SetPose(XRNode node, Vector3 position, Quaternion rotation) => poses[node] = (position, rotation);
        public static void SetControl(XRNode node, string control, Vector2 value) => set[(node, control)] = value;
        // The controls as set, taken at a frame's start (from EngineLoop, as Input's keys are).
        internal static void BeginFrame()
        {
            if (!Connected) return;
            previous = current;
            current = new Dictionary<(XRNode, string), Vector2>(set);
        }
        // A control's value in this frame (or the one before); zero while the XR subsystems are stopped.
        public static Vector2 Control(XRNode node, string control, bool lastFrame = false) =>
            Running && (lastFrame ? previous : current).TryGetValue((node, control), out var v) ? v : Vector2.zero;

        // The XR input subsystem starts or stops: the devices and their nodes come and go.
        internal static void Run(bool running)
        {
            if (!Connected || Running == running) return;
            Running = running;
            foreach (var node in Nodes)
            {
                InputTracking.Raise(running, State(node));
                InputDevices.Raise(running, new InputDevice(node));
            }
        }
    }
    public struct XRNodeState
    {
        internal (Vector3 position, Quaternion rotation) pose;
        public XRNode nodeType { get; set; }
        public bool tracked { get; set; }
        public bool TryGetPosition(out Vector3 position) { position = tracked ? pose.position : default; return tracked; }
        public bool TryGetRotation(out Quaternion rotation) { rotation = tracked ? pose.rotation : Quaternion.identity; return tracked; }
    }
    public struct InputFeatureUsage<T>
    {
        public string name { get; }
        public InputFeatureUsage(string usageName) { name = usageName; }
    }
    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> menuButton = new InputFeatureUsage<bool>("MenuButton");
    }
    public struct HapticCapabilities
    {
        public bool supportsImpulse { get; set; }
    }
    public struct InputDevice
    {
        // The default device is invalid: it has an empty name and no features. A stand-in controller
        // has every control as a feature; the headset has none; none has haptics.
        readonly XRNode? node;
        internal InputDevice(XRNode node) { this.node = node; }
        public string name => node is XRNode n ? XRHeadset.Name(n) : string.Empty;
        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value)
        {
            value = node is XRNode n && XRHeadset.Control(n, usage.name) != Vector2.zero;
            return node != null && node != XRNode.Head;
        }
        public bool TryGetHapticCapabilities(out HapticCapabilities capabilities) { capabilities = default; return false; }
        public bool SendHapticImpulse(uint channel, float amplitude, float duration = 1f) => false;
    }
    public static class InputDevices
    {
        public static event Action<InputDevice> deviceConnected;
        public static event Action<InputDevice> deviceDisconnected;
        internal static void Raise(bool connected, InputDevice device) => (connected ? deviceConnected : deviceDisconnected)?.Invoke(device);
        public static InputDevice GetDeviceAtXRNode(XRNode node) => XRHeadset.Running && Array.IndexOf(XRHeadset.Nodes, node) >= 0 ? new InputDevice(node) : default;
        public static void GetDevices(List<InputDevice> inputDevices)
        {
            inputDevices.Clear();
            if (XRHeadset.Running) foreach (var node in XRHeadset.Nodes) inputDevices.Add(new InputDevice(node));
        }
    }
    public static class InputTracking
    {
        public static event Action<XRNodeState> trackingAcquired;
        public static event Action<XRNodeState> trackingLost;
        public static event Action<XRNodeState> nodeAdded;
        public static event Action<XRNodeState> nodeRemoved;
        internal static void Raise(bool added, XRNodeState state) => (added ? nodeAdded : nodeRemoved)?.Invoke(state);
        public static void GetNodeStates(List<XRNodeState> nodeStates)
        {
            nodeStates.Clear();
            if (XRHeadset.Running) foreach (var node in XRHeadset.Nodes) nodeStates.Add(XRHeadset.State(node));
        }
        public static Vector3 GetLocalPosition(XRNode node) => XRHeadset.Pose(node).position;
        public static Quaternion GetLocalRotation(XRNode node) => XRHeadset.Pose(node).rotation;
    }
    public static class XRSettings
    {
        public static bool showDeviceView { get; set; } = true;
    }
}

namespace UnityEngine.XR.Management
{
    public class XRLoader : ScriptableObject { }
    public sealed class XRManagerSettings : ScriptableObject
    {
        public XRLoader activeLoader { get; private set; }
        // The loader of the stand-in headset is the only one: with the headset connected initializing
        // (over a frame) leaves it active, else activeLoader stays null.
        public IEnumerator InitializeLoader()
        {
            if (XRHeadset.Connected) yield return null;
            activeLoader = XRHeadset.Connected ? CreateInstance<XRLoader>() : null;
        }
        public void DeinitializeLoader() => activeLoader = null;
        public void StartSubsystems() => XRHeadset.Run(activeLoader != null);
        public void StopSubsystems() => XRHeadset.Run(false);
    }
    public class XRGeneralSettings : ScriptableObject
    {
        static XRGeneralSettings instance;
        public static XRGeneralSettings Instance => instance ??= CreateSettings();
        public XRManagerSettings Manager { get; set; }
        static XRGeneralSettings CreateSettings()
        {
            var s = CreateInstance<XRGeneralSettings>();
            s.Manager = CreateInstance<XRManagerSettings>();
            return s;
        }
    }
}

namespace UnityEngine.XR.Interaction.Toolkit
{
    public class XRController : MonoBehaviour
    {
        public XRNode controllerNode { get; set; } = XRNode.RightHand;
    }
    public abstract class XRBaseInteractor : MonoBehaviour
    {
        public Transform attachTransform { get; set; }
    }
    public class XRRayInteractor : XRBaseInteractor
    {
        public bool enableUIInteraction { get; set; } = true;
        // Nothing is drawn, so the ray is never over a UI element.
        public bool IsOverUI => false;
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.UI
{
    using UnityEngine.EventSystems;
    public class XRUIInputModule : BaseInputModule
    {
        readonly Dictionary<int, PointerEventData> trackedDeviceEvents = new Dictionary<int, PointerEventData>();
        // No tracked device or XR controller is connected, so there is no pointer to move.
        public override void Process() { }
        public PointerEventData GetOrCreateCachedTrackedDeviceEvent(int pointerId)
        {
            if (!trackedDeviceEvents.TryGetValue(pointerId, out var data))
                trackedDeviceEvents[pointerId] = data = new PointerEventData(EventSystem.current) { pointerId = pointerId };
            return data;
        }
    }
}
