/*
 * Adds or reuses a HighlightPlus HighlightEffect on a target transform, loads a profile into it
 * and switches highlighting on, or switches an existing effect off. The class is a ZensatraManager
 * singleton holding an inspector-set outline profile. The internal methods do their per-object
 * work through the effect component and keep no state of their own.
 */
using HighlightPlus;
using Zensatra.Managers;
using UnityEngine;
using UnityEngine.Serialization;

namespace Zensatra.Effects
{
    [AllowImplicitInstantiation]
    public class Highlight : ZensatraManager<Highlight>
    {
        [Tooltip("Highlight for outline effect.")]
        [SerializeField]
        private HighlightProfile outline;

        protected override void Awake()
        {
            base.Awake();
        }

        /// <summary>
        /// A null target is ignored. Otherwise the effect component is added only once per object
        /// and reused on later calls, and the profile is loaded before highlighting is enabled.
        /// </summary>
        private void HighlightInternal(Transform target, ref HighlightProfile profile)
        {
            if (target == null)
            {
                return;
            }

            HighlightEffect effect = target.GetComponent<HighlightEffect>();
            if (effect == null)
            {
                effect = target.gameObject.AddComponent<HighlightEffect>();
            }
            effect.ProfileLoad(profile);
            effect.SetHighlighted(true);
        }

        private void ShowInternal(Transform target, ref HighlightProfile profile)
        {
            HighlightInternal(target, ref profile);
        }

        private void HideInternal(Transform target)
        {
            HighlightEffect effect = target.GetComponent<HighlightEffect>();
            effect?.SetHighlighted(false);
        }

        public static void Show(Transform target)
        {
        }

        public static void Hide(Transform target)
        {
        }
    }
}
