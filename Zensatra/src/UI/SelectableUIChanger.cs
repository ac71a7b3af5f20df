/*
 * Mirrors a Selectable's interactable state onto an Image sprite and/or onto Image and text
 * colors, picking the interactable or uninteractable variant for each. The state is polled every
 * frame in Update, and OnEnable also schedules one extra apply after a 0.1 second delay. A missing
 * selectable counts as not interactable.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace Zensatra.UI
{
    /// <summary>
    /// Class <c>SelectableUIChanger</c> changes the target UI sprite image or text color to it's intractable / non-interactable state based on an input selectable.
    /// </summary>
    public class SelectableUIChanger : MonoBehaviour
    {
        [SerializeField, Tooltip("Selectable used to set the target sprite image and color based on the interactable state.")]
        private Selectable selectable;

        [SerializeField, Tooltip("Target graphics to change.")]
        private Image image;

        [SerializeField, Tooltip("Target text to change.")]
        private TextMeshProUGUI text;

        [SerializeField]
        private bool useSprites;
        [SerializeField]
        private Sprite interactableSprite;
        [SerializeField]
        private Sprite uninteractableSprite;

        [SerializeField]
        private bool useColors;        
        [SerializeField]
        private Color interactableColor;
        [SerializeField]
        private Color uninteractableColor;
        
        private void Awake()
        {
        }

        private void OnEnable()
        {
            // The state handed to LatentSet is read at enable time, not when the delay ends, so
            // the delayed call applies the value from 0.1 s earlier; Update overwrites it on the
            // next frame.
            StartCoroutine(LatentSet(selectable?.interactable ?? false));
        }

        private IEnumerator LatentSet(bool value)
        {
            yield return new WaitForSeconds(0.1f);
            SetTargetImage(value);
        }

        private void SetTargetImage(bool value)
        {
            if (useSprites)
            {
                image.sprite = value ? interactableSprite : uninteractableSprite;
            }

            // Colors go to whichever of image and text are assigned, each checked on its own.
            if (useColors)
            {
                if (image)
                {
                    image.color = value ? interactableColor : uninteractableColor;
                }

                if (text)
                {
                    text.color = value ? interactableColor : uninteractableColor;
                }
            } 
        }

        private void Update()
        {
            SetTargetImage(selectable?.interactable ?? false);
        }
    }
}
