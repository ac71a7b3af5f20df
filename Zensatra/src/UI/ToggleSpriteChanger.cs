/*
 * Keeps an Image's sprite and/or color in step with a Toggle's isOn state, choosing the on or off
 * variant for each enabled option. It listens to onValueChanged only while enabled. OnEnable
 * applies the current state at once, so changes made while disabled show as soon as it is enabled
 * again.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zensatra.UI
{
    public class ToggleSpriteChanger : MonoBehaviour
    {
        [SerializeField]
        private Image image;
        [SerializeField]
        private Toggle toggle;

        [SerializeField]
        private bool useSprites;
        [SerializeField]
        private Sprite onSprite;
        [SerializeField]
        private Sprite offSprite;

        [SerializeField]
        private bool useColors;
        [SerializeField]
        private Color onColor;
        [SerializeField]
        private Color offColor;

        private void Awake()
        {
        }

        private void OnEnable()
        {
            toggle.onValueChanged.AddListener(OnToggleValueChanged);
            OnToggleValueChanged(toggle.isOn);
        }

        private void OnDisable()
        {
            toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
        }

        private void OnToggleValueChanged(bool value)
        {
            if (useSprites)
            {
                image.sprite = value ? onSprite : offSprite;
            }
            if (useColors)
            {
                image.color = value ? onColor : offColor;
            }
        }
    }
}
