using System;
using UnityEngine;
using UnityEngine.Events;

namespace Zensatra.Tools
{
    /// <summary>
    /// Class to handle what states and methods that should be activated/called
    /// when interacting with a lever.
    /// </summary>
    public class LeverToObjectHandler : MonoBehaviour
    {
        // Class to serialize this class in the inspector
        [Serializable]
        public class AttachmentEventFloat : UnityEvent<float> { }

        private bool canUse = true;
        public bool Reusable = true;

        private GrabbableObject grabbable;
        private new Collider collider;
        public GrabbableLever Lever;
        public float UseThreshold;

        public AttachmentEventFloat OnFloatChanged;
        public UnityEvent OnSetup, OnTeardown, OnLeverInteractionStart, OnLeverInteractionStop,
                          OnGrabbingInteractionStart, OnGrabbingInteractionStop, OnLeverHasReset;

        private void Awake()
        {
            grabbable = GetComponent<GrabbableObject>();
            collider = GetComponent<Collider>();
        }

        /// <summary>
        /// BeginAttachment and EndAttachment is setup separately becuase it is based on if the player has interacted
        /// with the lever and when it completes it needs to reset the animation etc.
        /// </summary>
        public void SetupAttachable()
        {
            // A single-use handler registers only until its lever has been used once.
            if (Reusable || (canUse && !Reusable))
            {
                // Adding handlers again without TeardownSetup calls them twice.
                Lever.GrabbingStart += OnLeverGrabbingStart;
                Lever.GrabbingEnd += OnLeverGrabbingEnd;
                Lever.LeverReset += LeverHasReset;
                Lever.ValueChange += FloatValueChange;

                if (grabbable)
                {
                    grabbable.GrabbingStart += OnGrabbableGrabbingStart;
                    grabbable.GrabbingEnd += StopGrabbableGrabbingEnd;
                }
                OnSetup?.Invoke();
            }
        }

        public void TeardownSetup()
        {
            Lever.GrabbingStart -= OnLeverGrabbingStart;
            Lever.GrabbingEnd -= OnLeverGrabbingEnd;
            Lever.LeverReset -= LeverHasReset;
            Lever.ValueChange -= FloatValueChange;
            if (grabbable)
            {
                grabbable.GrabbingStart -= OnGrabbableGrabbingStart;
                grabbable.GrabbingEnd -= StopGrabbableGrabbingEnd;
            }

            OnTeardown?.Invoke();
        }

        private void FloatValueChange(float s)
        {
            OnFloatChanged?.Invoke(s);

            if (!Reusable)
            {
                // A single-use lever counts as used once the reported value passes UseThreshold.
                if (canUse && s > UseThreshold)
                    canUse = false;
            }
        }

        private void OnLeverGrabbingEnd()
        {
            OnLeverInteractionStop?.Invoke();
        }

        private void OnLeverGrabbingStart()
        {
            OnLeverInteractionStart?.Invoke();
        }

        private void StopGrabbableGrabbingEnd()
        {
            OnGrabbingInteractionStop?.Invoke();
        }

        private void OnGrabbableGrabbingStart()
        {
            OnGrabbingInteractionStart?.Invoke();
        }

        private void LeverHasReset()
        {
            OnLeverHasReset?.Invoke();
            // Unhooks itself only after a single-use lever has been used and then returned to
            // rest.
            if (!Reusable && canUse == false)
            {
                TeardownSetup();
            }
        }

        /// <summary>
        /// There to activaee a certain collider again to be able to push objects down to the ground etc.
        /// </summary>
        public void TryReEnablingOfCollider()
        {
            // A used single-use lever keeps its collider off; otherwise the collider is turned
            // back on.
            if (canUse == false && !Reusable)
            {
                collider.enabled = false;
                return;
            }
            collider.enabled = true;
        }
        public void ResetState()
        {
            canUse = true;
        }
    }
}
