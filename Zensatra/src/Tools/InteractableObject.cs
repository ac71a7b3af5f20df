/*
 * Relays hover state and interaction requests to the subscribed Hover and Interaction handlers;
 * each call does nothing when no handler is attached.
 */
using System;
using UnityEngine;

namespace Zensatra.Tools
{
    public class InteractableObject : MonoBehaviour
    {
        /// <summary>
        /// true if hover/hoverstart
        /// </summary>
        public Action<bool> Hover;
        public Action Interaction;

        public void SetHover(bool hover)
        {
            Hover?.Invoke(hover);
        }
        public void TryInteraction()
        {
            Interaction?.Invoke();
        }
    }
}
