namespace Zensatra.Tools
{
    using Zensatra.Input;
    using Zensatra.Managers;
    using Zensatra.Tools.VR;
    using UnityEngine;
    using TMPro;
    using UnityEngine.EventSystems;
}
