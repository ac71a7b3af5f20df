/*
 * Turns keyboard and mouse input into movement and look for a transform rig. Keyboard axes move
 * the root horizontally, while the flyingRoot carries height; mouse axes yaw the root and pitch
 * the head, with pitch clamped to PitchLimit. A flags mode selects which of the two updates
 * UpdateInput runs, and SetKeyboardActive and SetMouseActive change it. The rotation fields
 * accumulate look across frames, and LerpHeadTo keeps them in step while it animates, so mouse
 * look resumes from the animated pose.
 */
using UnityEngine;
using System.Collections;
using System;

namespace Zensatra.Input
{
    /// <inheritdoc cref="Input"/>
    public class KBAMInput : Input
    {
        /// <summary>
        /// Mouse is 2 and Keyboard is 4, so KBAM is 6; each check masks and compares one bit, so
        /// the two bits switch on and off independently.
        /// </summary>
        [Flags]
        public enum Mode
        {
            None = 0,
            Mouse = 1 << 1,
            Keyboard = 1 << 2,
            KBAM = Mouse | Keyboard
        }

        /// <summary>
        /// Starts at None, so UpdateInput does nothing until SetKeyboardActive or SetMouseActive
        /// sets a bit.
        /// </summary>
        private Mode mode;

        public Animator Animator => animator;
        public Camera EventCamera => eventCamera;
        public float Height => height;

        /// <summary>
        /// While true, every keyboard update pins flyingRoot at height above root and drops
        /// vertical motion; ConstraintTogglerKey flips it.
        /// </summary>
        private bool constrainToHorizontal = true;
        /// <summary>
        /// Rotate multiplies mouse deltas into these two fields and writes them to root and head,
        /// so they, not the transforms, hold the accumulated yaw and pitch.
        /// </summary>
        private Quaternion rootRotation = Quaternion.identity; // Initializing at identity just to be safe.
        private Quaternion headRotation = Quaternion.identity; // Initializing at identity just to be safe.
        private Coroutine animateCoroutine;

        /// <summary>
        /// Decremented only when Rotate actually discards a delta, not on every frame.
        /// </summary>
        private int currentZeroMouseCount = 0;

        [Header("KBAM Input")]
        [SerializeField] private Transform flyingRoot = null;
        [SerializeField] private Animator animator = null;
        [SerializeField] private Camera eventCamera = null;

        /// <summary>
        /// The same number is also Rotate's threshold: with 5, a frame whose abs(dX)+abs(dY) is 6
        /// is zeroed, while 4 passes.
        /// </summary>
        [Tooltip("When switching from cursor to mouse look or having the mouselook active while toggling the application focus can cause large"
            + "mouse delta values, which results in jarring jumps for the user."
            + "This value indicates how many of these larger-than epsilon values"
            + "are to be zeroed.")]
        [SerializeField] private int zeroMouseValuesCount = 5;

        [Tooltip("Unit: m/s (avg human walking speed = 1.4 m/s)")]
        public float MaxForwardSpeed;

        [Tooltip("Unit: m/s")] public float MaxSidewaysSpeed;

        public float SprintSpeedMultiplier;

        public float MouseSensitivity;

        [Tooltip("Maximum pitch angle in degrees")]
        public float PitchLimit;

        public bool ReverseMouseY = false;
        public KeyCode ConstraintTogglerKey;
        public KeyCode SprintKey;

        [Tooltip("Default Y coordinate position for the flying root.")]
        [SerializeField] private float height = 1.5f;

        protected override void Awake()
        {
            base.Awake();
        }

        private void OnApplicationFocus(bool focus)
        {
            // Regaining focus while mouse mode is on re-arms the discard count; losing focus, or
            // focus without mouse mode, clears it.
            currentZeroMouseCount = focus && ((mode & Mode.Mouse) == Mode.Mouse) ? zeroMouseValuesCount : 0;
        }

        public override void UpdateInput()
        {
            // Keyboard runs before mouse, so this frame's movement uses the head orientation left
            // by the previous frame's look.
            if ((mode & Mode.Keyboard) == Mode.Keyboard)
            {
                UpdateKeyboard();
            }

            if ((mode & Mode.Mouse) == Mode.Mouse)
            {
                UpdateMouse();
            }
        }

        private void UpdateMouse()
        {
            // Mouse Y becomes pitch and Mouse X becomes yaw; ReverseMouseY flips only the pitch
            // sign.
            Rotate(UnityEngine.Input.GetAxis("Mouse Y") * MouseSensitivity * (ReverseMouseY ? -1f : 1f),
                UnityEngine.Input.GetAxis("Mouse X") * MouseSensitivity);
        }

        private void UpdateKeyboard()
        {
            // Axis values in -1..1 scale the max speeds, so full forward with MaxForwardSpeed 1.4
            // gives 1.4 m/s, or 2.8 with a sprint multiplier of 2.
            var forward = (UnityEngine.Input.GetAxis("Vertical")) *
                                          MaxForwardSpeed;
            var side = (UnityEngine.Input.GetAxis("Horizontal")) *
                                       MaxSidewaysSpeed;

            if (UnityEngine.Input.GetKey(SprintKey))
            {
                forward *= SprintSpeedMultiplier;
                side *= SprintSpeedMultiplier;
            }

            // Moves along the head's axes, so a pitched head yields a vertical component; times
            // deltaTime gives distance, e.g. 1.4 m/s over 0.02 s is 0.028 m.
            var dV = (forward * head.forward + side * head.right) * Time.deltaTime;

            if (UnityEngine.Input.GetKeyDown(ConstraintTogglerKey))
            {
                // Leaving free flight casts down from flyingRoot up to 100 m against layer 12
                // only; on a hit root drops to the hit point, otherwise root stays put.
                if (!constrainToHorizontal)
                {
                    // If we're toggling from not horizontal to horizontal...
                    int layerMask = 1 << 12;
                    if (Physics.Raycast(flyingRoot.position, Vector3.down, out RaycastHit hit, 100f, layerMask))
                    {
                        root.position = hit.point;
                    }
                }

                constrainToHorizontal = !constrainToHorizontal;
            }

            // Runs every constrained frame, not only on the toggle, so any free-flight height
            // offset returns to height at once.
            if (constrainToHorizontal == true)
            {
                flyingRoot.localPosition = new Vector3(0f, height);
                dV.y = 0f;
            }

            Translate(dV);
        }

        /// <summary>
        /// Translate by dV.
        /// </summary>
        /// <param name="dV"></param>
        private void Translate(Vector3 dV)
        {
            // Vertical motion goes to flyingRoot and horizontal motion to root, both in world
            // space, keeping height separate from ground position.
            flyingRoot.Translate(new(0, dV.y), Space.World);
            root.Translate(new(dV.x, 0, dV.z), Space.World);
        }


        /// <summary>
        /// Rotate by dX around the X axis and by dY around the Y axis.
        /// </summary>
        /// <param name="dX"></param>
        /// <param name="dY"></param>
        private void Rotate(float dX, float dY)
        {
            // While the count is positive, a large delta is replaced by no rotation at all; small
            // deltas still pass and don't consume the count.
            if (currentZeroMouseCount > 0
                && (Mathf.Abs(dX) + Mathf.Abs(dY)) > zeroMouseValuesCount)
            {
                dX = 0;
                dY = 0;
                currentZeroMouseCount--;
            }

            // A positive X rotation pitches down in Unity, so negating dX makes upward mouse
            // motion tilt the head up when ReverseMouseY is false.
            rootRotation *= Quaternion.Euler(0f, dY, 0f);
            headRotation *= Quaternion.Euler(-dX, 0f, 0f);
            // Clamping the stored field, not just the transform, stops accumulated pitch from
            // growing past the limit.
            headRotation = ClampRotationXAxis(headRotation, -PitchLimit, PitchLimit);

            root.localRotation = rootRotation;
            head.localRotation = headRotation;
        }

        /// <summary>
        /// Utility method for clamping a quaternion around the X axis.
        /// </summary>
        /// <param name="quaternion"></param>
        /// <param name="min">Minimum pitch angle in degrees</param>
        /// <param name="max">Maximum pitch angle in degrees</param>
        private Quaternion ClampRotationXAxis(Quaternion quaternion, float min, float max)
        {
            // After dividing by w, a pure X rotation has x = tan(angle/2); e.g. 30 degrees gives x
            // ≈ 0.268, and with PitchLimit 20 it is clamped to 20 and rebuilt as tan(10°) ≈ 0.176.
            quaternion.x /= quaternion.w;
            quaternion.y /= quaternion.w;
            quaternion.z /= quaternion.w;
            quaternion.w = 1.0f;

            var rad2deg = Mathf.Rad2Deg * 2;
            float angleX = rad2deg * Mathf.Atan(quaternion.x);
            angleX = Mathf.Clamp(angleX, min, max);
            quaternion.x = Mathf.Tan(Mathf.Deg2Rad / 2 * angleX);
            return quaternion;
        }

        /// <summary>
        /// Coroutine for lerping the head from its position to a given position & rotation.
        /// </summary>
        /// <param name="position"></param>
        /// <param name="rotation"></param>
        /// <param name="duration"></param>
        /// <param name="curve"></param>
        /// <returns></returns>
        private IEnumerator LerpHeadToEnumerator(Vector3 position, Quaternion rotation, float duration,
            AnimationCurve curve = null)
        {
            // Root moves only in x and z, keeping its own y, while flyingRoot's world y runs from
            // its current height to position.y.
            float headPositionFrom = flyingRoot.position.y;
            float headPositionTo = position.y;
            Vector3 rootPositionFrom = root.position;
            Vector3 rootPositionTo = new Vector3(position.x, root.position.y, position.z);

            // Target pitch goes to the head and target yaw to the root; any roll in rotation is
            // dropped.
            Vector3 targetEuler = rotation.eulerAngles;
            Quaternion headRotationFrom = head.localRotation;
            Quaternion headRotationTo = Quaternion.Euler(new(targetEuler.x, 0));
            Quaternion rootRotationFrom = root.localRotation;
            Quaternion rootRotationTo = Quaternion.Euler(new(0, targetEuler.y));

            float elapsed = 0f;

            while (elapsed <= duration)
            {
                // With duration 2 and elapsed 0.5, t is 0.25, and the curve, when given, remaps
                // it.
                float lerpValue = Mathf.Clamp01(elapsed / duration);
                lerpValue = curve?.Evaluate(lerpValue) ?? lerpValue;

                var rootPositionLerp = Vector3.Lerp(rootPositionFrom, rootPositionTo, lerpValue);
                root.position = rootPositionLerp;
                flyingRoot.position = new Vector3(root.position.x, Mathf.Lerp(headPositionFrom, headPositionTo, lerpValue),
                    root.position.z);
                rootRotation = Quaternion.Slerp(rootRotationFrom, rootRotationTo, lerpValue);
                headRotation = Quaternion.Slerp(headRotationFrom, headRotationTo, lerpValue);
                root.localRotation = rootRotation;
                head.localRotation = headRotation;

                // Time advances after the yield, and the loop ends once elapsed passes duration,
                // so the last frame may stop short of t = 1.
                yield return null;
                elapsed += Time.deltaTime;
            }

            // Snaps to the exact end pose and stores it in the rotation fields so later mouse look
            // continues from it; clearing the handle marks no lerp as running.
            rootRotation = rootRotationTo;
            headRotation = headRotationTo;
            root.localRotation = rootRotation;
            head.localRotation = headRotation;
            root.position = rootPositionTo;
            flyingRoot.position = new Vector3(root.position.x, headPositionTo, root.position.z);
            animateCoroutine = null;
        }

        public override void Reset()
        {
            // Returns flyingRoot to the default height and zeroes root's local position and the
            // root and head rotations before the base reset.
            flyingRoot.localPosition = new(0, height);
            root.localPosition = Vector3.zero;
            root.localRotation = Quaternion.identity;
            head.localRotation = Quaternion.identity;
            base.Reset();
        }

        public override void SetPosition(Vector3 position, Transform parent = null)
        {
            flyingRoot.localPosition = new(0, height);
            root.localPosition = Vector3.zero;
            base.SetPosition(position, parent);
        }

        public override void SetRotation(Vector3 target)
        {
            // Writing the field keeps later mouse yaw accumulating from the new heading; unlike
            // the other methods it sets world rotation, and head pitch is untouched.
            rootRotation.eulerAngles = target;
            root.rotation = rootRotation;
        }

        public void LerpHeadTo(Vector3 position, Quaternion rotation, float duration, AnimationCurve curve = null)
        {
            // Stops a running lerp first, so two coroutines never write the same transforms.
            if (animateCoroutine != null)
                StopCoroutine(animateCoroutine);
            animateCoroutine = StartCoroutine(LerpHeadToEnumerator(position, rotation, duration, curve));
        }

        public void SetKeyboardActive(bool active)
        {
            // E.g. mode Mouse (2) with active true becomes KBAM (6); false from KBAM clears bit 4,
            // leaving 2.
            mode = active ? mode | Mode.Keyboard : mode & ~Mode.Keyboard;
        }

        public void SetMouseActive(bool active)
        {
            mode = active ? mode | Mode.Mouse : mode & ~Mode.Mouse;
            // Enabling re-arms the discard count, since switching into mouse look can produce
            // large first deltas; disabling clears it.
            currentZeroMouseCount = active ? zeroMouseValuesCount : 0;
        }
    }
}
