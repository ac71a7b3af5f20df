/*
 * Fires the animator trigger named TriggerName once after about half a second, then again after
 * each random wait of 2 to 5 seconds.
 */
using UnityEngine;

namespace Zensatra.Avatars
{
    public class AnimatorBlink: MonoBehaviour
    {
        public Animator animator;
        public string TriggerName;
        private float timeSinceLastBlink;
        private float currentBlinkInterval = 0.5f;

        // Update is called once per frame
        void Update()
        {
            timeSinceLastBlink += Time.deltaTime;

            if (timeSinceLastBlink > currentBlinkInterval)
            {
                // Resetting to zero drops any time that overshot the interval.
                timeSinceLastBlink = 0f;
                currentBlinkInterval = Random.Range(2f, 5f);
                animator.SetTrigger(TriggerName);
            }
        }
    }
}
