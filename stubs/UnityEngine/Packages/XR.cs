// Stand-in for Unity's XR module, XR Plug-in Management, the XR Interaction Toolkit and the Input System,
// written from this program's calls only. No headset or controller is ever connected or tracked.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode { LeftEye, RightEye, CenterEye, Head, LeftHand, RightHand, GameController, TrackingReference, HardwareTracker }
    public struct XRNodeState
    {
        public XRNode nodeType { get; set; }
        public bool tracked { get; set; }
        public bool TryGetPosition(out Vector3 position) { position = default; return false; }
        public bool TryGetRotation(out Quaternion rotation) { rotation = Quaternion.identity; return false; }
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
        // Only the default (invalid) device exists: it has an empty name and no features.
        public string name => string.Empty;
        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value) { value = false; return false; }
        public bool TryGetHapticCapabilities(out HapticCapabilities capabilities) { capabilities = default; return false; }
        public bool SendHapticImpulse(uint channel, float amplitude, float duration = 1f) => false;
    }
    public static class InputDevices
    {
        public static event Action<InputDevice> deviceConnected;
        public static event Action<InputDevice> deviceDisconnected;
        public static InputDevice GetDeviceAtXRNode(XRNode node) => default;
        public static void GetDevices(List<InputDevice> inputDevices) => inputDevices.Clear();
    }
    public static class InputTracking
    {
        public static event Action<XRNodeState> trackingAcquired;
        public static event Action<XRNodeState> trackingLost;
        public static event Action<XRNodeState> nodeAdded;
        public static event Action<XRNodeState> nodeRemoved;
        public static void GetNodeStates(List<XRNodeState> nodeStates) => nodeStates.Clear();
        public static Vector3 GetLocalPosition(XRNode node) => Vector3.zero;
        public static Quaternion GetLocalRotation(XRNode node) => Quaternion.identity;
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
        // No XR loader is installed, so initializing leaves activeLoader null.
        public IEnumerator InitializeLoader() { activeLoader = null; yield break; }
        public void DeinitializeLoader() => activeLoader = null;
        public void StartSubsystems() { }
        public void StopSubsystems() { }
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

namespace UnityEngine.InputSystem
{
    // The program imports this namespace but calls nothing in it.
    public static class InputSystem { }
}

namespace UnityEngine.InputSystem.XR
{
    // The program imports this namespace but calls nothing in it.
    public static class XRHMD { }
}
