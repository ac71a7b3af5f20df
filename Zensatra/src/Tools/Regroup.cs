/*
 * Exposes the static TeleportMarkersManager.RegroupImmediate as a component instance method.
 */
using Zensatra.Managers;
using UnityEngine;

namespace Zensatra.Tools
{
    public class Regroup : MonoBehaviour
    {
        public void RegroupImmediate() => TeleportMarkersManager.RegroupImmediate();
    }
}
