/*
 * Registers the whiteboard with WhiteboardSystem while enabled and removes it when disabled, and
 * exposes the toolbar canvas that the system shows or hides by distance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Systems.Whiteboard
{
    public class Whiteboard : MonoBehaviour
    {
        [Tooltip("Referenace to the whiteboard toolbar canvas.")]
        [SerializeField] private Canvas toolbarCanvas;

        public Canvas ToolbarCanvas => toolbarCanvas;

        private void OnEnable()
        {
            WhiteboardSystem.Add(this);
        }

        private void OnDisable()
        {
            WhiteboardSystem.Remove(this);
        }
    }
}
