namespace Zensatra.Tools
{
    using Zensatra.Input;
    using Zensatra.Managers;
    using Zensatra.Tools.VR;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.InputSystem.XR;
    using TMPro;
    using UnityEngine.EventSystems;
}
