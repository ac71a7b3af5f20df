/*
 * Empty component with no fields or methods of its own.
 */
using UnityEngine;

namespace Zensatra.Tools
{
    public class ManipulatorRayBlock : MonoBehaviour { }
}
