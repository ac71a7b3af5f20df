/*
 * Declares a MonoBehaviour with no members of its own.
 */
namespace Zensatra.Avatars
{
    public class FingerTip : UnityEngine.MonoBehaviour
    {
        
    }
}
