/*
 * Draws the teleport beam as a LineRenderer arc sampled from Navigation's teleport curve. At the
 * landing point it shows either a hit ball or, in chair mode, a seat indicator stretched from the
 * chair down to the floor. Navigation's TeleportActiveSet and TeleportChairModeSet events set the
 * active and chairMode flags, which decide which of those objects are enabled. While active,
 * LateUpdate rebuilds the arc points, the arc length and the material parameters every frame,
 * using enabled or disabled colours depending on TeleportHitValid. Awake caches the renderers and
 * sizes the point buffer, so it has to run before any event arrives.
 */
using UnityEngine;

namespace Zensatra.Tools.VR
{
    public class TeleportVisualization : MonoBehaviour
    {
        public Navigation Navigation;
        public float BeamAnimSpeed = 8;
        public float TargetAnimSpeed = 1.2f;
        public int NumPoints = 20;

        private bool active;
        private bool chairMode;
        private LineRenderer lineRenderer;
        private Vector3[] positions;
        private Renderer[] targetRenderers;
        private Renderer[] seatIndicatorRenderers;
        private float length;
        public GameObject HitBall;
        public GameObject SeatIndicator;
        public Color EnabledColor;
        public Color DisabledColor;

        /// <summary>
        /// The positions array and lineRenderer.positionCount are both sized from NumPoints here.
        /// They must stay the same length, because LateUpdate passes the whole array to
        /// SetPositions.
        /// </summary>
        void Awake()
        {
            lineRenderer = GetComponentInChildren<LineRenderer>();
            lineRenderer.positionCount = NumPoints;
            lineRenderer.enabled = false;
            // Renderers are collected before the objects are deactivated, because
            // GetComponentsInChildren skips inactive children by default.
            targetRenderers = HitBall.GetComponentsInChildren<Renderer>();
            HitBall.SetActive(false);
            seatIndicatorRenderers = SeatIndicator.GetComponentsInChildren<Renderer>();
            SeatIndicator.SetActive(false);
            positions = new Vector3[NumPoints];
        }

        private void OnEnable()
        {
            // The handlers are attached only while enabled and removed in OnDisable, so a disabled
            // visualization gets no callbacks.
            Navigation.TeleportActiveSet += OnTeleportActiveSet;
            Navigation.TeleportChairModeSet += SetChairMode;
        }

        private void OnDisable()
        {
            Navigation.TeleportActiveSet -= OnTeleportActiveSet;
            Navigation.TeleportChairModeSet -= SetChairMode;
        }

        /// <summary>
        /// Casts straight down for up to 100 units against the given layer mask. On a miss it
        /// returns the chair position and world up, so callers still get usable values and the
        /// indicator simply sits at the chair.
        /// </summary>
        private bool FindFloorUnderChair(Vector3 chairPosition, out Vector3 floorLevel, out Vector3 floorNormal)
        {
            int layermask = 4096;
            if (Physics.Raycast(chairPosition, Vector3.down, out RaycastHit hit, 100, layermask))
            {
                floorLevel = hit.point;
                floorNormal = hit.normal;
                return true;
            }
            else
            {
                floorLevel = chairPosition;
                floorNormal = Vector3.up;
                return false;
            }
        }

        /// <summary>
        /// The height is the floor-to-chair distance plus the collider's half-height. For example,
        /// a chair 1.5 above the floor with extents.y of 0.5 gives a Y scale of 2. If the chair has
        /// no collider, the previous scale and rotation stay unchanged. The raycast result is
        /// ignored, so a miss yields a distance of 0.
        /// </summary>
        private void UpdateSeatIndicator()
        {
            Vector3 chairPosition = Navigation.TeleportChair.transform.position;
            FindFloorUnderChair(chairPosition, out Vector3 floorPosition, out Vector3 floorNormal);
            SeatIndicator.transform.position = floorPosition;

            var collider = Navigation.TeleportChair.GetComponent<Collider>();
            if (collider)
            {
                // Set height of line
                float height = Vector3.Magnitude(floorPosition - chairPosition) + collider.bounds.extents.y;
                SeatIndicator.transform.localScale = new Vector3(1, height, 1);

                // Align parallel to floor normal
                SeatIndicator.transform.rotation = Quaternion.FromToRotation(Vector3.up, floorNormal);
            }
        }

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so the beam reflects Navigation's state
        /// after those updates. Nothing is done while inactive, and the line renderer stays
        /// disabled.
        /// </summary>
        void LateUpdate()
        {
            if (active)
            {
                // Always look straight-up
                lineRenderer.transform.rotation = Quaternion.Euler(90, 0, 0);

                // Set position and color of line depending on hitValid
                RaycastHit hitPoint;
                // A valid hit animates the beam and target in EnabledColor with back opacity 0.5.
                // The other branch freezes them with speed 0 and shows them in DisabledColor.
                if (Navigation.TeleportHitValid)
                {
                    // Beam line is from hand to hit point
                    Vector3 start = Navigation.TeleportBeamStart;
                    hitPoint = Navigation.TeleportBeamHit;
                    CalculatePositions(start, hitPoint.point);
                    lineRenderer.material.SetFloat("_Speed", BeamAnimSpeed);
                    lineRenderer.material.SetFloat("_BackOpacity", 0.5f);
                    lineRenderer.material.SetColor("_Color", EnabledColor);

                    // Visualization for target is based on mode
                    if (chairMode)
                    {
                        // Seat indicator is from chair to floor
                        UpdateSeatIndicator();
                        foreach (Renderer renderer in seatIndicatorRenderers)
                        {
                            renderer.material.SetFloat("_Speed", TargetAnimSpeed);
                            renderer.material.SetFloat("_Enabled", 1);
                            renderer.material.SetColor("_Color", EnabledColor);
                        }
                    }
                    else
                    {
                        // In ball mode the ball sits exactly on the raycast hit point.
                        HitBall.transform.position = Navigation.TeleportBeamHit.point;
                        foreach (Renderer renderer in targetRenderers)
                        {
                            renderer.material.SetFloat("_Speed", TargetAnimSpeed);
                            renderer.material.SetFloat("_Enabled", 1);
                            renderer.material.SetColor("_Color", EnabledColor);
                        }
                    }
                }
                else
                {
                    // Beam line is possible arc end
                    Vector3 arcEnd = Navigation.SampleTeleportCurve(Navigation.TeleportBeamHitTime);
                    CalculatePositions(Navigation.TeleportBeamStart, arcEnd);
                    lineRenderer.material.SetFloat("_Speed", 0);
                    lineRenderer.material.SetFloat("_BackOpacity", 0);
                    lineRenderer.material.SetColor("_Color", DisabledColor);

                    // Visualization for target is based on mode
                    if (chairMode)
                    {
                        // Seat indicator is from chair to floor
                        UpdateSeatIndicator();
                        foreach (Renderer renderer in seatIndicatorRenderers)
                        {
                            renderer.material.SetFloat("_Speed", 0);
                            renderer.material.SetFloat("_Enabled", 0);
                            renderer.material.SetColor("_Color", DisabledColor);
                        }
                    }
                    else
                    {
                        // With no valid hit, the ball marks where the sampled arc ends.
                        HitBall.transform.position = arcEnd;
                        foreach (Renderer renderer in targetRenderers)
                        {
                            renderer.material.SetFloat("_Speed", 0);
                            renderer.material.SetFloat("_Enabled", 0);
                            renderer.material.SetColor("_Color", DisabledColor);
                        }
                    }
                }

                // Set Beam line parameters
                lineRenderer.material.SetFloat("_Length", length);
                // The array was filled in this frame by CalculatePositions in either branch, and
                // its length equals positionCount.
                lineRenderer.SetPositions(positions);

                // Align the ball to the normal
                HitBall.transform.rotation = Quaternion.FromToRotation(Vector3.up, Navigation.TeleportBeamHit.normal);
            }
        }

        private void OnTeleportActiveSet(bool active)
        {
            if (active)
            {
                OnActive();
            }
            else
            {
                OnDeactive();
            }
        }

        /// <summary>
        /// Only one of the two target objects is shown, picked by the current chair mode.
        /// </summary>
        private void OnActive()
        {
            // Only activate for one hand at time
            if (gameObject.activeInHierarchy == true)
            {
                active = true;
                lineRenderer.enabled = true;
                if (chairMode)
                    SeatIndicator.SetActive(true);
                else
                    HitBall.SetActive(true);
            }
        }

        /// <summary>
        /// Both targets are hidden whatever the mode, so a mode change made while inactive leaves
        /// nothing visible.
        /// </summary>
        private void OnDeactive()
        {
            active = false;
            lineRenderer.enabled = false;
            SeatIndicator.SetActive(false);
            HitBall.SetActive(false);
        }

        /// <summary>
        /// While active, the visible target is swapped at once. While inactive, only the flag
        /// changes and OnActive picks the right object later.
        /// </summary>
        private void SetChairMode(bool value)
        {
            chairMode = value;

            if (active)
            {
                SeatIndicator.SetActive(value);
                HitBall.SetActive(!value);
            }
        }

        /// <summary>
        /// Samples the teleport curve at NumPoints evenly spaced times from 0 to
        /// TeleportBeamHitTime. For example, NumPoints 20 gives a spacing of 1/19, so with a hit
        /// time of 2 the last point (i = 19) is at t = 2. NumPoints must be at least 2 for the
        /// spacing to be finite.
        /// </summary>
        private void CalculatePositions(Vector3 start, Vector3 end)
        {
            // The length is reset on each call, so it holds only this frame's arc length. It is
            // the sum of the straight segment lengths and is fed to the shader's _Length.
            length = 0;
            float hitTime = Navigation.TeleportBeamHitTime;
            float timeSpacing = 1 / (NumPoints - 1.0f);
            for (int i = 0; i < NumPoints; i++)
            {
                float t = i * timeSpacing * hitTime;
                positions[i] = Navigation.SampleTeleportCurve(t);

                if (i > 0)
                {
                    length += Vector3.Distance(positions[i - 1], positions[i]);
                }
            }
        }
    }
}
