using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace Zensatra.Tools
{
    /// <summary>
    /// Takes current time of an animation state and invokes an event if it roughly matches a target time. Feature is built as a Tool so it can more easily be synced between clients that join late.
    /// </summary>
    public class AnimationTimeToTarget : MonoBehaviour
    {
        private Animator animator;
        
        [FormerlySerializedAs("TargetFloat")]
        [Tooltip("Target time in seconds. Use Lower/UpperTolerance to allow some leeway.")]
        public float TargetTime = 0.8f;
        [FormerlySerializedAs("Tolerance")]
        [Tooltip("Tolerance when checking lower limit.")]
        public float LowerTolerance = 0.15f;
        [Tooltip("Tolerance when checking upper limit.")]
        public float UpperTolerance;

        [FormerlySerializedAs("OnWithinTolerance")]
        public UnityEvent WithinTolerance;
        public UnityEvent NotWithinTolerance;

        /// <summary>
        /// Without an attached animator the measured time is 0.
        /// </summary>
        public void AttachAnimator(Animator animator)
        {
            this.animator = animator;
        }

        public void DetachAnimator()
        {
            animator = null;
        }

        public void MeasureAnimation()
        {
            float animationTime = GetAnimationTime(animator);

            // With the defaults, times from 0.65 up to 0.8 inclusive are within tolerance, since
            // UpperTolerance defaults to 0.
            if (animationTime < TargetTime - LowerTolerance || animationTime > TargetTime + UpperTolerance)
            {
                NotWithinTolerance?.Invoke();
            }
            else
            {
                WithinTolerance?.Invoke();
            }
        }
        
        private static float GetAnimationTime(Animator animator)
        {
            if (animator == null)
            {
                return 0;
            }
        
            AnimatorStateInfo animatorStateInfo = animator.GetCurrentAnimatorStateInfo(0);
            // Seconds are clip length times normalized time on layer 0. For a looping state past
            // its first loop this exceeds the length: for example 2 s times 1.5 gives 3 s. This
            // throws if layer 0 has no current clip.
            return animator.GetCurrentAnimatorClipInfo(0)[0].clip.length * animatorStateInfo.normalizedTime;
        }
    }
}
