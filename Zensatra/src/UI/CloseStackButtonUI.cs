/*
 * Shows the close button only while the watched UIStack holds more than one content. This is
 * re-checked each time content opens on the stack, so a single remaining content hides it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.UI
{
    public class CloseStackButtonUI : MonoBehaviour
    {
        public UIStack Stack;
        public GameObject Button;

        private void Awake()
        {
        }

        private void OnEnable()
        {
            Stack.ContentOpen += OnContentOpen;
        }

        private void OnDisable()
        {
            Stack.ContentOpen -= OnContentOpen;
        }

        private void OnContentOpen(UIStackContent content)
        {
            Button.SetActive(Stack.Count > 1);
        }
    }
}
