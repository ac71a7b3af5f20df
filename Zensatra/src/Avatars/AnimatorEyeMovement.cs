/*
 * Drives an animator's horizontal and vertical eye parameters from a look target, and registers
 * with EyeMovementSystem while enabled. LookAt turns the target into a unit direction in the
 * Head's local space and scales each axis so the parameter reaches 1 at the angle limit.
 * LookAtRandomDirection aims just ahead, shifted by the offset UpdateSaccadeOffset randomizes.
 */
using Zensatra.Systems.Utils;
using UnityEngine;

namespace Zensatra.Avatars
{
    public class AnimatorEyeMovement : MonoBehaviour
    {
        public AvatarBodyPart Head;
        public Animator Animator;

        public string HorizontalFloat;
        public string VerticalFloat;
        
        private float horizontalCosFactor;
        private float verticalCosFactor;
        
        public float HorizontalAngleLimit = 35.0f;
        public float VerticalAngleLimit = 20.0f;
        
        public float EyeRotationLimit;

        private Vector3 saccadeOffset = Vector3.zero;

        public float TimeToUpdateSaccades;
        public float TimeToUpdateTarget;

        private void Awake()
        {
            // Overwrites any inspector value of EyeRotationLimit with the horizontal limit.
            EyeRotationLimit = HorizontalAngleLimit;
            
            // cos(90° − limit) equals sin(limit). For 35° that is about 0.574, so a purely
            // sideways direction 35° off forward gives x ≈ 0.574 and a parameter of 1. Limits
            // changed after Awake don't affect these factors.
            horizontalCosFactor = Mathf.Cos(Mathf.Deg2Rad * (90.0f - HorizontalAngleLimit));
            verticalCosFactor = Mathf.Cos(Mathf.Deg2Rad * (90.0f - VerticalAngleLimit));
        }

        private void OnEnable()
        {
            EyeMovementSystem.Add(this);
        }

        private void OnDisable()
        {
            EyeMovementSystem.Remove(this);
        }

        public void UpdateSaccadeOffset()
        {
            saccadeOffset = new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(-0.5f, 0.5f), 0);
        }

        public void LookAt(Vector3 target)
        {
            Vector3 transformedTarget = Vector3.Normalize(Head.transform.InverseTransformPoint(target));

            Animator.SetFloat(HorizontalFloat, transformedTarget.x / horizontalCosFactor);
            Animator.SetFloat(VerticalFloat, transformedTarget.y / verticalCosFactor);
        }

        public void LookAtRandomDirection()
        {
            LookAt(this.transform.position + 1.5f * (this.transform.forward + saccadeOffset));
        }
    }
}
