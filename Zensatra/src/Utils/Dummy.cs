using UnityEngine;

namespace Zensatra.Utils
{
    /// <summary>
    /// Empty component that hosts coroutines on an object, so destroying the object stops them.
    /// </summary>
    public class Dummy : MonoBehaviour
    {
    }
}
