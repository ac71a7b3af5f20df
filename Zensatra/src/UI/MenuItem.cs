using System;
using Zensatra.Audio.Events;
using Zensatra.Managers;
using Zensatra.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Zensatra.UI
{
    /// <summary>
    /// One menu entry: sprite and text, a select callback, and optional sound events for press,
    /// release and hover.
    /// </summary>
    public class MenuItem : MonoBehaviour
    {
        private RectTransform rectTransform;

        public Image ItemImage;
        public TextMeshProUGUI ItemText;

        public string SoundPressEvent;
        public string SoundReleaseEvent;
        public string SoundHoverEvent;

        /// <summary>
        /// Called when select is called on the item.
        /// </summary>
        public Action<Manipulator> OnSelect;
    
        private void Start()
        {
            // Cached in Start, so it is unset if read before the first frame.
            rectTransform = GetComponent<RectTransform>();
        }
    
        /// <summary>
        /// The highlight sprite defaults to null, which clears any earlier highlight when the
        /// button uses highlight sprites.
        /// </summary>
        public void SetSprite(Sprite sprite, Sprite highlighSprite = null)
        {
            ItemImage.sprite = sprite;
        
            // Requires a Button (the project's own type, with UseHighlightSprite) on the ItemImage
            // object; without one this throws.
            Button button = ItemImage.GetComponent<Button>();
            if (button.UseHighlightSprite)
            {
                button.NormalSprite = sprite;
                button.HighlightSprite = highlighSprite;
            }
        }
    
        public void SetText(string text)
        {
            ItemText.text = text;
        }
    
        public void SetParent(RectTransform rectTransform)
        {
            transform.SetParent(rectTransform);
        }

        /// <summary>
        /// Triggers the action on the item.
        /// </summary>
        /// <param name="manipulator">The manipulator instanced in this action.</param>
        public void Select(Manipulator manipulator)
        {
            // Does nothing when no handler is assigned.
            OnSelect?.Invoke(manipulator);
        }
        
        /// <summary>
        /// Triggers the sound effect on the MenuItem.
        /// </summary>
        /// <param name="m">The manipulator used in the MenuItem</param>
        public void TriggerSoundPress(Manipulator m)
        {
            // An empty event name means no sound; the manipulator argument is unused in all three
            // sound methods.
            if (!string.IsNullOrEmpty(SoundPressEvent))
            {
                // Skipped quietly if no audio manager instance exists.
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(SoundPressEvent, gameObject);
            }
        }
        /// <summary>
        /// Triggers the sound effect on the MenuItem.
        /// </summary>
        /// <param name="m">The manipulator used in the MenuItem</param>
        public void TriggerSoundRelease(Manipulator m)
        {
            if (!string.IsNullOrEmpty(SoundReleaseEvent))
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(SoundReleaseEvent, gameObject);
            }
        }
        
        /// <summary>
        /// Triggers the sound effect on the MenuItem.
        /// </summary>
        /// <param name="m">The manipulator used in the MenuItem</param>
        public void TriggerSoundHover(Manipulator m)
        {
            if (!string.IsNullOrEmpty(SoundHoverEvent))
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(SoundHoverEvent, gameObject);
            }
        }
    
    }
}
