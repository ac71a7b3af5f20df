/*
 * Drives an avatar name tag: it tints the tag images between a speaking colour and a normal
 * colour, and it switches between the normal tag and the lag tag.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zensatra.Avatars
{
    public class NameTagBehaviour : MonoBehaviour
    {
        [SerializeField]
        private Image[] nametagImages;

        [SerializeField]
        private Color normalColor;

        [SerializeField]
        private Color speakingColor;

        public GameObject NormalNametag;
        public GameObject LagNametag;

        /// <summary>
        /// t = 0 gives speakingColor and t = 1 gives normalColor; Color.Lerp clamps t to 0..1, so
        /// values outside that range act like the nearest end.
        /// </summary>
        public void SetTagColor(float t)
        {
            for (int i = 0; i < nametagImages.Length; i++)
                nametagImages[i].color = Color.Lerp(speakingColor, normalColor, t);
        }

        /// <summary>
        /// Exactly one of the two tags is active after this call.
        /// </summary>
        public void SetLagTagActive(bool active)
        {
            NormalNametag.SetActive(!active);
            LagNametag.SetActive(active);
        }
    }
}
