/*
 * Tablet input modes, with None as the default value 0.
 */
using Zensatra.Tablet.Apps;
using UnityEngine;

namespace Zensatra.Tablet
{
    public enum TabletMode { None, KBAM, VR }
}
