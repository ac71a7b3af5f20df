/*
 * Drives a camera that, while the platform is in spectator camera mode, turns toward remote
 * avatars that are speaking and widens or narrows its field of view to frame them. Entering the
 * mode registers every remote avatar and starts two repeating timers. HandleAvatarList runs every
 * 3 seconds and adds speaking avatars to avatarsToLook or schedules their removal. HandleCamera
 * runs every 0.2 seconds and starts coroutines that, after a one second delay, recompute
 * lookAtPoint and wantedFov. LateUpdate eases rotation and field of view toward those targets
 * every frame, reading the lists, bounds and targets that the timers and coroutines write.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using Zensatra.Platforms;
using Zensatra.Avatars.Behaviours;

namespace Zensatra.Avatars
{
    public class KBAMSpectatorCamera : MonoBehaviour
    {
        /// <summary>
        /// Head transforms currently framed by the camera; a subset of the heads held in
        /// speakingAvatars.
        /// </summary>
        private List<Transform> avatarsToLook = new List<Transform>();
        private List<SpeakingAvatar> speakingAvatars = new List<SpeakingAvatar>();

        private float distanceSqr;
        private float origFieldOfView;

        private Bounds bounds;
        private Vector3 lookAtPoint;
        private Vector3 lookDirection;
        private Quaternion toRotation;
        private Transform cameraTransform;
        /// <summary>
        /// True while nobody is framed, which lets any speaker in range be added even if off
        /// screen. LateUpdate sets it false once someone is framed, and from then on new additions
        /// must also be visible.
        /// </summary>
        private bool searchAllInRange = true;

        /// <summary>
        /// Per remote avatar record: its head, the voice component used to test whether it is
        /// speaking, and a Removing flag that stops a second removal coroutine from starting for it
        /// while one is running.
        /// </summary>
        private class SpeakingAvatar
        {
            public Avatar Avatar;
            public Transform HeadTransform;
            public VoiceBehaviour VoiceBehaviour;
            public bool Removing;

            /// <summary>
            /// Range is compared on squared distances, so maxDistSqr must already be squared, as
            /// distanceSqr is in SetActive.
            /// </summary>
            public bool CanAddToList(bool allInRange, Transform camera, float maxDistSqr, bool isVisible)
            {
                var dir = HeadTransform.position - camera.position;
                if(allInRange) {
                    if(dir.sqrMagnitude < maxDistSqr) {
                        return true;
                    }
                } else if(dir.sqrMagnitude < maxDistSqr & isVisible) {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Returns true if the avatar is silent, beyond range, or off screen while
            /// avatarsToLook is not empty; sizeOfTalkingOnes is the current avatarsToLook count.
            /// </summary>
            public bool ShouldRemoveFromList(Transform camera, float maxDistSqr, bool isSpeaking, bool isVisible, int sizeOfTalkingOnes)
            {
                var dir = HeadTransform.position - camera.position;
                if(isSpeaking == false) {
                    return true;
                }
                if(isVisible == false && sizeOfTalkingOnes > 0) {
                    return true;
                }
                if(dir.sqrMagnitude > maxDistSqr) {
                    return true;
                }

                return false;
            }
        }

#pragma warning disable 0649

        [SerializeField,Tooltip("What camera should the SpecatorCamera drive.")]
        private Camera camera;

#pragma warning restore 0649
        public float MinFov;
        public float MaxFov;
        public float RotationSpeed;
        public float DistanceThreshold;
        /// <summary>
        /// Set by StopLooking and LookAtTargets, the latter using AdjustedFieldOfVision; LateUpdate
        /// eases the camera toward it.
        /// </summary>
        public float wantedFov;

        private void Awake()
        {
            // Stored so that leaving spectator mode can restore the field of view.
            origFieldOfView = camera.fieldOfView;
        }

        private void OnEnable()
        {
            KBAMPlatform.ModeChange += OnModeChange;
        }

        private void OnDisable()
        {
            KBAMPlatform.ModeChange -= OnModeChange;
            CancelInvoke();
        }

        private void OnModeChange(KBAMPlatform.Mode mode)
        {
            // Every mode other than SpectatorCamera takes the deactivate path.
            SetActive(mode == KBAMPlatform.Mode.SpectatorCamera);
        }

        private void SetActive(bool active)
        {
            if(active) {
                // Squared once here so the distance checks can skip square roots; for example, a
                // DistanceThreshold of 5 gives 25.
                distanceSqr = DistanceThreshold * DistanceThreshold;
                cameraTransform = camera.transform;
                // Remote avatars already present are registered now; later arrivals and departures
                // come through the RemoteAdd and RemoteRemove subscriptions below.
                Avatars.Remotes.ForEach(a => {
                    AddNewSpekingAvatar(a);
                });
                InvokeRepeating(nameof(HandleAvatarList), 0f, 3f);
                InvokeRepeating(nameof(HandleCamera), 0f, 0.2f);

                Avatars.RemoteAdd += AddNewSpekingAvatar;
                Avatars.RemoteRemove += RemoveSpeakingAvatar;
            } else if(speakingAvatars.Count > 0) {
                CancelInvoke();
                Avatars.RemoteAdd -= AddNewSpekingAvatar;
                Avatars.RemoteRemove -= RemoveSpeakingAvatar;
                speakingAvatars.Clear();
                avatarsToLook.Clear();

                if(camera) {
                    camera.fieldOfView = origFieldOfView;
                }
            }
        }

        private void HandleCamera()
        {
            // Resetting bounds to a zero-size box at the first head makes the later Encapsulate
            // calls grow from that head rather than from an older box.
            if(avatarsToLook.Count >= 1) {
                bounds.center = avatarsToLook[0].position;
                bounds.size = Vector3.zero;

                // The string-based StartCoroutine and StopCoroutine calls pair by method name, so
                // this cancels any pending StopLooking that would widen the view to MaxFov. A new
                // LookAtTargets starts every 0.2 seconds, so several can be waiting at the same
                // time.
                StopCoroutine(nameof(StopLooking));
                StartCoroutine(nameof(LookAtTargets));
            } else {
                StartCoroutine(nameof(StopLooking));
            }
        }

        private IEnumerator StopLooking()
        {
            yield return new WaitForSeconds(1f);
            wantedFov = MaxFov;
        }

        /// <summary>
        /// A lookAtPoint equal to Vector3.zero is taken as not yet set, as it is before any head
        /// has been framed. In that case the point is computed at once rather than after the delay.
        /// </summary>
        private IEnumerator LookAtTargets()
        {
            if(lookAtPoint == Vector3.zero) {
                bounds.center = avatarsToLook[0].position;
                foreach(Transform item in avatarsToLook) {
                    bounds.Encapsulate(item.position);
                }
                lookAtPoint = bounds.center;
            }

            // The list is read again after the wait because HandleAvatarList or
            // RemoveSpeakingAvatar may have changed it; with zero heads, nothing is updated.
            yield return new WaitForSeconds(1f);
            if(avatarsToLook.Count == 1) {
                bounds.center = avatarsToLook[0].position;
                bounds.size = Vector3.zero;
                // A single head gets the tightest view, MinFov.
                wantedFov = MinFov;
                lookAtPoint = bounds.center;
            } else if(avatarsToLook.Count > 1) {
                foreach(Transform item in avatarsToLook) {
                    bounds.Encapsulate(item.position);
                }
                lookAtPoint = bounds.center;
                wantedFov = AdjustedFieldOfVision(bounds);
            }
        }

        /// <summary>
        /// Takes the arctangent of half the box diagonal divided by the camera distance times the
        /// aspect ratio, scales it by the constant and adds 5. For example, a diagonal of 2, a
        /// distance of 10 and an aspect ratio of 2 give atan(0.05) ≈ 0.04996; times 114.59156 that
        /// is ≈ 5.72, and adding 5 gives ≈ 10.72.
        /// </summary>
        private float AdjustedFieldOfVision(Bounds bounds)
        {
            float aspectRatio = (float)Screen.width / Screen.height;
            float targetSize = (bounds.min - bounds.max).magnitude;
            float distanceToTarget = (cameraTransform.position - bounds.center).magnitude;

            return ((114.59156f) * (Mathf.Atan(0.5f * (targetSize / (distanceToTarget * aspectRatio))))) + 5.0f;
        }
        
        private void LateUpdate()
        {
            // With nothing tracked, rotation and field of view are left alone, including any
            // MaxFov that StopLooking set.
            if(speakingAvatars.Count == 0) {
                return;
            }
            
            if(avatarsToLook.Count == 0) {
                searchAllInRange = true;
            } else {
                searchAllInRange = false;
            }

            if(avatarsToLook.Count >= 1) {
                lookDirection = lookAtPoint - cameraTransform.position;
                toRotation = Quaternion.LookRotation(lookDirection, Vector3.up);
                // Slerp with RotationSpeed times deltaTime covers a fraction of the remaining
                // angle each frame, so the turn slows as it closes in; a product of 1 or more
                // snaps straight to the target.
                cameraTransform.rotation = Quaternion.Slerp(cameraTransform.rotation, toRotation, RotationSpeed * Time.deltaTime);

            }

            // The field of view is only eased toward values from MinFov to MaxFov inclusive, so
            // targets outside that range are never applied here.
            if(wantedFov <= MaxFov && wantedFov >= MinFov) {
                camera.fieldOfView = Mathf.Lerp(camera.fieldOfView, wantedFov, RotationSpeed * Time.deltaTime);
            }
        }

        private void HandleAvatarList()
        {
            // Silent avatars and ones already framed fall through to the removal test. For a
            // silent avatar that is not in avatarsToLook, the removal coroutine still runs, and
            // removing a transform that is absent from the list changes nothing.
            for(int i = 0; i < speakingAvatars.Count; i++) {
                var sa = speakingAvatars[i];

                if(avatarsToLook.Contains(sa.HeadTransform) == false &&
                   sa.VoiceBehaviour.Speaking == true) {
                    if(sa.CanAddToList(searchAllInRange, cameraTransform, distanceSqr, IsVisible(sa))) {
                        avatarsToLook.Add(sa.HeadTransform);
                    }
                } else if(sa.Removing == false &&
                          sa.ShouldRemoveFromList(cameraTransform, distanceSqr, sa.VoiceBehaviour.Speaking, IsVisible(sa), avatarsToLook.Count)) {
                    StartCoroutine(TryRemoveAvatarFromList(sa));
                }
            }
        }

        private bool IsVisible(SpeakingAvatar sa)
        {
            Vector3 viewportPos = camera.WorldToViewportPoint(sa.HeadTransform.position);
            // Viewport x and y between 0 and 1 mean the head is inside the frame. z is the depth
            // in front of the camera, so heads behind it are rejected even when x and y fall in
            // range.
            return viewportPos.x >= 0f
                && viewportPos.x <= 1f
                && viewportPos.y >= 0f
                && viewportPos.y <= 1f
                && viewportPos.z > 0f;
        }

        /// <summary>
        /// Waits up to about 3 seconds of frames for the avatar to speak again. If it stays silent
        /// throughout, it is removed; if it speaks again, it is still removed when it is off screen
        /// or beyond DistanceThreshold.
        /// </summary>
        private IEnumerator TryRemoveAvatarFromList(SpeakingAvatar sa)
        {
            sa.Removing = true;
            var RemoveTimer = 0f;
            bool isSilent = true;
            while(RemoveTimer <= 3f) {
                RemoveTimer += Time.deltaTime;
                if(sa.VoiceBehaviour.Speaking == true) {
                    isSilent = false;
                    break;
                }
                yield return null;
            }
            var dir = cameraTransform.position - sa.HeadTransform.position;
            if(isSilent == true || IsVisible(sa) == false || dir.sqrMagnitude > distanceSqr) {
                avatarsToLook.Remove(sa.HeadTransform);
            }

            RemoveTimer = 0f;
            sa.Removing = false;
        }

        private void AddNewSpekingAvatar(Avatar a)
        {
            var sa = new SpeakingAvatar();
            sa.Avatar = a;
            sa.HeadTransform = a.TryGetBodyPart(Protocol.Proto.Avatar.BodyPart.Head).transform;
            sa.VoiceBehaviour = a.TryGetBodyPart(Protocol.Proto.Avatar.BodyPart.Head).GetComponent<VoiceBehaviour>();
            sa.Removing = false;

            if(speakingAvatars.Contains(sa) == false) {
                speakingAvatars.Add(sa);
            }
        }

        private void RemoveSpeakingAvatar(Avatar a)
        {
            // Walks backwards so that RemoveAt does not shift unvisited entries past the index.
            // The framed head is dropped first so the camera stops aiming at an avatar that has
            // left.
            for(int i = speakingAvatars.Count - 1; i >= 0; i--) {
                if(a == speakingAvatars[i].Avatar) {
                    if(avatarsToLook.Contains(speakingAvatars[i].HeadTransform)) {
                        avatarsToLook.Remove(speakingAvatars[i].HeadTransform);
                    }
                    speakingAvatars.RemoveAt(i);
                }
            }
        }
    }
}
