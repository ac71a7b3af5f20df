/*
 * Declares an empty MonoBehaviour with no fields or methods.
 */
using Zensatra.Managers;
using UnityEngine;
using ColorUtility = UnityEngine.ColorUtility;
using Image = UnityEngine.UI.Image;
namespace Zensatra.UI
{
    
    public class ImageColorSet : MonoBehaviour
    {
    }
}
