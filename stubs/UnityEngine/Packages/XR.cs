// Stand-in for Unity's XR module, XR Management, the XR Interaction Toolkit and the Input System, from this program's calls only.
using System;
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode { LeftEye, RightEye, CenterEye, Head, LeftHand, RightHand, GameController, TrackingReference, HardwareTracker }
    public struct XRNodeState { }
    public struct InputDevice { }
    public static class InputDevices { }
    public static class CommonUsages { }
    public static class InputTracking { }
    public static class XRSettings { }
    public struct HapticCapabilities { }
}

namespace UnityEngine.XR.Management
{
    public class XRGeneralSettings : ScriptableObject { }
}

namespace UnityEngine.XR.Interaction.Toolkit
{
    public class XRController : MonoBehaviour { }
    public class XRBaseInteractor : MonoBehaviour { }
    public class XRRayInteractor : XRBaseInteractor { }
    public class XRBaseInteractable : MonoBehaviour { }
    public class XRGrabInteractable : XRBaseInteractable { }
}

namespace UnityEngine.XR.Interaction.Toolkit.UI
{
    public class XRUIInputModule : UnityEngine.EventSystems.BaseInputModule { }
}
