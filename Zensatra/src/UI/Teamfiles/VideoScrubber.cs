/*
 * Declares a component with no members, so attaching it adds no behavior.
 */
using UnityEngine;

namespace Zensatra.UI.Teamfiles
{
    public class VideoScrubber : MonoBehaviour
    {
    }
}
