/*
 * Turns a grabbed object into a lever that turns only about its local Y axis. A RotateAroundSelf
 * lever turns freely over the full circle; any other lever is clamped between MinAngle and
 * MaxAngle. While the lever is held, Hold aims it at the first grabber and reports the angle
 * through ValueChange. It fires OnUpAngleReached or OnDownAngleReached each time the lever moves
 * EventInterval degrees past the last event position. On release, a free lever can snap into a
 * precomputed tolerance window, and with ResetOnRelease, Update eases the lever back to MinAngle.
 */
using Zensatra.Audio.Events;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using Zensatra.Managers;

namespace Zensatra.Tools
{
    /// <summary>
    /// Special GrabbableObject that rotates arround only the Y axis.
    /// </summary>
    public class GrabbableLever : GrabbableObject
    {
        /// <summary>
        /// Concrete subclass so the float-carrying UnityEvent can be serialized and edited in the
        /// inspector.
        /// </summary>
        [Serializable]
        public class FloatEvent : UnityEvent<float> { }

        /// <summary>
        /// Lever yaw in degrees, as last written by FreeRotating, ClampedRotating or ResetLever;
        /// LetGo, Update and IsWithinTolerance read it.
        /// </summary>
        private float currentAngle;
        /// <summary>
        /// Local yaw at the last up/down event; the next event fires once the angle moves
        /// EventInterval away from it.
        /// </summary>
        private float prevAngle;
        /// <summary>
        /// Signed angle between the lever's forward and the grabber, measured at grab time;
        /// FreeRotating subtracts it so grabbing does not swing the lever to face the hand.
        /// </summary>
        private float offset;
        /// <summary>
        /// Snap windows: x is the lower bound, y the upper bound and z the angle snapped to. They
        /// are built in OnEnable, and only for RotateAroundSelf levers.
        /// </summary>
        private Vector3[] toleranceValues;
        private float angleToSnapTo;

        // Data that is exposed to the user
        public bool RotateAroundSelf;
        public bool SnapWithDegree;
        public bool ResetOnRelease;

        public string AudioEventForMinAngle;
        public string AudioEventForMaxAngle;

        // Callbacks
        public System.Action<float> ValueChange;
        public System.Action LeverReset;


        public float MinAngle = 0.0f;
        public float MaxAngle = 90.0f;
        public float TargetAngleToReach = 0.0f;

        public float Tolerance = 5.0f;
        public float SnapIntevalDegree = 90.0f;
        public float ResetSpeed = 2;
        public float EventInterval = 1.0f;

        // Unity Events

        // OnUpAngleReached = current angle > TargetAngleToReach
        public UnityEvent OnUpAngleReached;
        // OnDownAngleReached = current angle < TargetAngleToReach
        public UnityEvent OnDownAngleReached;

        /// <summary>
        /// if RotateAroundSelf && SnapWithDegree, invoked when angle has snapped to SnapIntervalDegree defined, or have been within Tolerance of it after releasing it
        /// if RotateAroundSelf && !SnapWithDegree, invoked when angle is within tolerance of Targetangle or Targetangle is within the tolerance after releasing it
        /// </summary>
        public UnityEvent OnTargetAngleReached;

        /// <summary>
        /// Event containing the degree equal to the angle the lever has snapped to.
        /// </summary>
        public FloatEvent OnSnapToAngle;

        private void OnEnable()
        {
            // With move, rotate and scale off, GrabbableObject.LateUpdate leaves the pose alone,
            // so Hold is the only thing turning the lever.
            supportMove = false;
            supportRotate = false;
            supportScale = false;
            supportScaleAxes = AxesSupported.None;

            // Seeds the event reference so the first up/down event is measured from the starting
            // pose.
            prevAngle = transform.localEulerAngles.y;
            // A free-rotating lever covers the full circle, so the inspector MinAngle and MaxAngle
            // are replaced with 0 and 360 before the snap windows are built from them.
            if (RotateAroundSelf)
            {
                MinAngle = 0;
                MaxAngle = 360;
                CalculateToleranceValues();
            }
        }

        private void Update()
        {
            // Eases back only while nobody holds the lever; once ResetLever sets currentAngle to
            // MinAngle this condition fails and resetting stops.
            if (!IsGrabbed && ResetOnRelease && currentAngle > MinAngle)
                ResetLever();
        }

        public override bool TryGrab(Transform grabber, Manipulator manipulator)
        {
            // Refuses any further grabber while held, so a single grabber drives the lever through
            // grabbers[0].
            if (IsGrabbed) return false;
            base.TryGrab(grabber, manipulator);

            // Measured before any Hold call, so the first FreeRotating frame keeps the lever where
            // it was.
            offset = CalculateOffset(grabber);
            ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(AudioEventForMinAngle, transform.gameObject);

            // Clears the previous snap target; LetGo reads it only after IsWithinTolerance has set
            // it.
            angleToSnapTo = -9999;
            return true;
        }

        public override void Hold()
        {
            if (RotateAroundSelf)
            {
                FreeRotating();
            }
            else
            {
                ClampedRotating();
            }
        }

        public override void LetGo(Transform grabber)
        {
            // The base removes the grabber and raises the grabbing-end events before the lever's
            // own release logic runs.
            base.LetGo(grabber);

            // A release at or below MinAngle + 2 degrees counts as already reset, so LeverReset
            // fires without waiting for ResetLever.
            if (currentAngle <= MinAngle + 2)
                LeverReset?.Invoke();


            // Snapping applies only to free levers, whose toleranceValues were built in OnEnable;
            // IsWithinTolerance also sets angleToSnapTo.
            if (RotateAroundSelf && IsWithinTolerance())
            {

                // snap to nearest angle
                transform.localRotation = Quaternion.Euler(0, angleToSnapTo, 0);
                OnSnapToAngle?.Invoke(angleToSnapTo);

                // Exact comparison. Without SnapWithDegree the only window's angle is
                // TargetAngleToReach, so this always holds. With SnapWithDegree it holds only if
                // the target equals one of the window angles.
                if (TargetAngleToReach == angleToSnapTo)
                {
                    OnTargetAngleReached?.Invoke();
                }
            }

            ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(AudioEventForMaxAngle, transform.gameObject);
        }


        private void CalculateToleranceValues()
        {
            float temp = MinAngle;
            if (SnapWithDegree)
            {
                // Builds one window per interval step across MaxAngle. Example: MaxAngle 360,
                // SnapIntevalDegree 90 and Tolerance 5 give 4 windows centred on 0, 90, 180 and
                // 270, such as [85, 95] for 90. MinAngle is 0 here because OnEnable sets it first.
                toleranceValues = new Vector3[Mathf.FloorToInt(MaxAngle / SnapIntevalDegree)];
                for (int i = 0; i < toleranceValues.Length; i++)
                {
                    // The window at 0 wraps: x holds 360 - Tolerance and y holds Tolerance (for
                    // example 355 and 5), and IsWithinTolerance tests it as two ranges.
                    if (temp == 0)
                    {
                        toleranceValues[i].x = 360f - Tolerance;
                        toleranceValues[i].y = Tolerance;
                        toleranceValues[i].z = temp;
                    }
                    else
                    {


                        toleranceValues[i].x = temp - Tolerance;
                        toleranceValues[i].y = temp + Tolerance;
                        toleranceValues[i].z = temp;
                    }
                    temp += SnapIntevalDegree;
                }
            }
            else
            {
                // Without stepped snapping there is a single window around TargetAngleToReach,
                // with the same wrap handling when the target is 0.
                toleranceValues = new Vector3[1];
                if (TargetAngleToReach == 0)
                {
                    toleranceValues[0].x = 360f - Tolerance;
                    toleranceValues[0].y = Tolerance;
                }
                else
                {
                    toleranceValues[0].x = TargetAngleToReach - Tolerance;
                    toleranceValues[0].y = TargetAngleToReach + Tolerance;
                }
                toleranceValues[0].z = TargetAngleToReach;
            }
        }


        private bool IsWithinTolerance()
        {
            if (SnapWithDegree)
            {

                foreach (Vector3 toleranceVector in toleranceValues)
                {
                    if (toleranceVector.z == 0)
                    {
                        // && binds tighter than ||, so this reads (z <= angle <= y) or (x <= angle
                        // <= 360). With Tolerance 5, an angle of 358 or of 3 snaps to 0.
                        if (currentAngle >= toleranceVector.z && currentAngle <= toleranceVector.y || currentAngle <= 360f && currentAngle >= toleranceVector.x)
                        {
                            angleToSnapTo = toleranceVector.z;
                            return true;
                        }
                    }
                    else if (currentAngle >= toleranceVector.x && currentAngle <= toleranceVector.y)
                    {
                        angleToSnapTo = toleranceVector.z;
                        return true;
                    }
                }

                // No window contains the angle, so angleToSnapTo is left unchanged.
                return false;
            }
            else
            {
                if (toleranceValues[0].z == 0)
                {

                    if (currentAngle >= toleranceValues[0].z && currentAngle <= toleranceValues[0].y || currentAngle <= 360f && currentAngle >= toleranceValues[0].x)
                    {
                        angleToSnapTo = toleranceValues[0].z;
                        return true;
                    }
                }
                else if (currentAngle >= toleranceValues[0].x && currentAngle <= toleranceValues[0].y)
                {
                    angleToSnapTo = toleranceValues[0].z;
                    return true;
                }

                return false;

            }
        }

        private void FreeRotating()
        {
            // Faces the lever toward the grabber projected onto the plane normal to transform.up,
            // so only the heading about that axis changes.
            Quaternion headingRotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(grabbers[0].position - transform.position, transform.up), transform.up);
            transform.rotation = headingRotation;

            // Removes the grab offset. Example: the lever sits at yaw 10 and was grabbed 30
            // degrees to its right, so offset is 30. Facing the unmoved hand gives yaw 40, and
            // subtracting the offset gives an angle of 10 again.
            float angle = transform.localEulerAngles.y - offset;

            // Both sides subtract offset, so this compares raw headings. The events run before the
            // corrected rotation is applied, so prevAngle stores the raw heading.
            if (angle >= prevAngle - offset + EventInterval)
            {
                IncreaseEventInterval();
            }
            else if (angle <= prevAngle - offset - EventInterval)
            {
                DecreaseEventInterval();
            }

            transform.localRotation = Quaternion.Euler(0, angle, 0);
            // Read back from the transform so it lies in Unity's 0 to 360 range. A free lever
            // reports raw degrees, unlike the 0 to 1 value ClampedRotating sends.
            currentAngle = transform.localEulerAngles.y;
            ValueChange?.Invoke(currentAngle);
        }

        private void ClampedRotating()
        {
            Quaternion headingRotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(grabbers[0].position - transform.position, transform.up), transform.up);
            transform.rotation = headingRotation;

            // Unity returns yaw in [0, 360), so a turn below 0 shows up as a large angle and lands
            // in the next branch.
            float angle = transform.localEulerAngles.y;

            if (angle > MaxAngle)
            {
                // Clamps to whichever end is closer going around the circle. Example with MinAngle
                // 0 and MaxAngle 90: yaw 100 is 10 past Max and 260 short of Min + 360, so it
                // becomes 90; yaw 300 compares 210 with 60, so it becomes 0.
                if (angle - MaxAngle < (MinAngle + 360f) - angle)
                {
                    angle = MaxAngle;
                    currentAngle = angle;
                }
                else
                {
                    angle = MinAngle;
                }
                currentAngle = angle;
            }
            else if (angle < MinAngle)
            {
                angle = MinAngle;
                currentAngle = angle;
            }

            // The clamped rotation is applied before the event checks, so prevAngle stores the
            // clamped yaw.
            transform.localRotation = Quaternion.Euler(0, angle, 0);
            // Example: with EventInterval 1 and prevAngle 20, reaching 21.3 fires once and moves
            // the reference to 21.3, so the next up event needs 22.3.
            if (angle >= prevAngle + EventInterval)
            {
                IncreaseEventInterval();
            }
            else if (angle <= prevAngle - EventInterval)
            {
                DecreaseEventInterval();
            }

            currentAngle = angle;
            // Listeners receive a 0 to 1 fraction of the range; for example, 45 in a 0 to 90 range
            // gives 0.5.
            ValueChange?.Invoke(NormalizeAngleValue(angle));
        }

        private void IncreaseEventInterval()
        {
            // Re-bases the interval so an event fires once per EventInterval step, not on every
            // frame past the threshold.
            prevAngle = transform.localEulerAngles.y;
            OnUpAngleReached.Invoke();
        }

        private void DecreaseEventInterval()
        {
            prevAngle = transform.localEulerAngles.y;
            OnDownAngleReached.Invoke();
        }

        private float NormalizeAngleValue(float value)
        {
            // Maps MinAngle to MaxAngle onto 0 to 1; angles outside the range give values below 0
            // or above 1.
            return (value - MinAngle) / (MaxAngle - MinAngle);
        }

        private void ResetLever()
        {
            // The step fraction grows as the lever nears MinAngle. Example: ResetSpeed 2, range 0
            // to 90, currentAngle 45 and deltaTime 0.02 give (2 + 0.5) × 0.02 = 0.05, so the lever
            // moves from 45 to 42.75.
            float internalResetSpeed = (ResetSpeed + (1 - NormalizeAngleValue(currentAngle))) * Time.deltaTime;
            // LerpAngle takes the shorter way around, so a lever at 350 with MinAngle 0 moves up
            // toward 360.
            float angle = Mathf.LerpAngle(currentAngle, MinAngle, internalResetSpeed);
            currentAngle = angle;

            // Applies the same nearest-end fold as ClampedRotating, but only to the displayed
            // rotation; currentAngle keeps the eased value.
            if (angle > MaxAngle)
            {

                if (angle - MaxAngle < (MinAngle + 360f) - angle)
                {
                    angle = MaxAngle;

                }
                else
                {
                    angle = MinAngle;
                }
            }
            transform.localRotation = Quaternion.Euler(0, angle, 0);
            ValueChange?.Invoke(NormalizeAngleValue(angle));

            // Within 5 degrees either way, the lever is set exactly to MinAngle, ValueChange
            // reports 0 and LeverReset fires.
            if (Mathf.Abs(Mathf.DeltaAngle(currentAngle, MinAngle)) <= 5)
            {
                angle = MinAngle;
                currentAngle = angle;
                transform.localRotation = Quaternion.Euler(0, angle, 0);
                ValueChange?.Invoke(NormalizeAngleValue(angle));
                LeverReset?.Invoke();
            }
        }

        private float CalculateOffset(Transform offsetTransform)
        {
            Vector3 directionToMarker = offsetTransform.position - transform.position;
            directionToMarker = Vector3.ProjectOnPlane(directionToMarker, transform.up);
            // Vector3.Angle is unsigned (0 to 180). The sign of the dot product with
            // transform.right makes the angle positive when the grabber is to the lever's right,
            // which matches positive yaw.
            float angle = Vector3.Angle(transform.forward, directionToMarker);
            return Mathf.Sign(Vector3.Dot(transform.right, directionToMarker)) * angle;
        }
    }
}
