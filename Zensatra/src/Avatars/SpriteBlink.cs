/*
 * Blinks sprite eyes by swapping both eye sprites to a closed sprite and hiding the pupils while
 * an eased scale is nearer 1 than 0, and restores them otherwise. The scale eases as in
 * BlendShapeBlink, and blinks start at random 2 to 5 second intervals while Random is on.
 */
using UnityEngine;

namespace Zensatra.Avatars
{
    public class SpriteBlink : MonoBehaviour
    {
        public bool Random = true;

        public SpriteRenderer LeftEye;
        public SpriteRenderer LeftPupil;
        public SpriteRenderer RightEye;
        public SpriteRenderer RightPupil;

        public Sprite EyeOpenSprite;
        public Sprite EyeClosedSprite;

        private float currentBlinkInterval = 0.5f;
        private float currentScale;
        private float wantedScale;
        private float timeSinceLastBlink;

        /// <summary>
        /// Captured from LeftEye, not a pupil, in Start and used to restore both pupils' colour.
        /// Start needs LeftEye set, even though Update checks each renderer for null.
        /// </summary>
        private Color color;
        private bool blinking = false;

        // Start is called before the first frame update
        void Start()
        {
            color = LeftEye.color;
        }

        // Update is called once per frame
        void Update()
        {
            if (Random)
            {
                timeSinceLastBlink += Time.deltaTime;

                currentScale += 20f * Time.deltaTime * (wantedScale - currentScale);
                currentScale = Mathf.Max(Mathf.Min(currentScale, 1f), 0f);

                // Mathf.Round sends 0.5 to the even value 0, so the eyes count as closed only once
                // the scale exceeds 0.5.
                blinking = Mathf.Round(currentScale) != 0f;

                if (currentScale > 0.9f)
                {
                    wantedScale = 0f;
                }

                if (timeSinceLastBlink > currentBlinkInterval)
                {
                    timeSinceLastBlink = 0f;
                    currentBlinkInterval = UnityEngine.Random.Range(2f, 5f);
                    wantedScale = 1f;
                }
            }

            // Sprites and pupil colours are written every frame. With Random off, blinking keeps
            // its last value, so the eyes can stay closed.
            if (blinking)
            {
                if (LeftEye != null)
                {
                    LeftEye.sprite = EyeClosedSprite;
                }

                if (LeftPupil != null)
                {
                    // Zero alpha hides the pupils without disabling their renderers.
                    LeftPupil.color = new Color(0f, 0f, 0f, 0f);
                }

                if (RightEye != null)
                {
                    RightEye.sprite = EyeClosedSprite;
                }

                if (RightPupil != null)
                {
                    RightPupil.color = new Color(0f, 0f, 0f, 0f);
                }
            }
            else
            {
                if (LeftEye != null)
                {
                    LeftEye.sprite = EyeOpenSprite;
                }

                if (LeftPupil != null)
                {
                    LeftPupil.color = color;
                }

                if (RightEye != null)
                {
                    RightEye.sprite = EyeOpenSprite;
                }

                if (RightPupil != null)
                {
                    RightPupil.color = color;
                }
            }
        }
    }
}
