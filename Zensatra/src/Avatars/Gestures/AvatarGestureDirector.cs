using System;
using UnityEngine;
using UnityEngine.Playables;

namespace Zensatra.Avatars.Gestures
{
    /// <summary>
    /// Plays out a 3d animaion of a gesture with given avatar(s).
    /// </summary>
    [RequireComponent(typeof(PlayableDirector))]
    public class AvatarGestureDirector : MonoBehaviour
    {
        /// <summary>
        /// Binds a source object of the timeline to an object reference.
        /// </summary>
        [Serializable]
        public struct PrefabBinding
        {
            public string BindingName;
            public UnityEngine.Object SourceObject;
            public UnityEngine.Object ObjectReference;
        }
        [SerializeField]
        private PlayableDirector director;
        [SerializeField]
        private PrefabBinding[] bindings;
        /// <summary>
        /// Callbacks are added on every PlayGesture and all run on stop, since the object is
        /// destroyed after one playback.
        /// </summary>
        private Action gestureFinished = null;
        [Tooltip("This is good if the gesture duration should be indefinite for VR users.")]
        public bool OverrideWrapModeInVR = false;
        public DirectorWrapMode WrapModeVR = DirectorWrapMode.Hold;
        [Tooltip("When VR user transforms should be overridden.")]
        public GestureVROverrideFlags VROverrideMode;
        private Avatar leader;
        private bool leaderIsVRMode;
        private Avatar follower;
        private bool followerIsVRMode;
        private float intensity;

        public Avatar Leader => leader;
        public bool LeaderIsVRMode => leaderIsVRMode;
        public Avatar Follower => follower;
        public bool FollowerIsVRMode => followerIsVRMode;
        public float Intensity => intensity;

        /// <summary>
        /// Called once after the object is instantiated.
        /// </summary>
        private void Awake()
        {

        }

        /// <summary>
        /// Plays the gesture and automatically destroy it once the animation completes.
        /// </summary>
        /// <param name="initialTime">Initial time of the playable director.</param>
        /// <param name="onEndCallback">Called when the gesture animation completes.</param>
        public void PlayGesture(Avatar leader, bool leaderIsVR, Avatar follower, bool followerIsVR, float initialTime, float intensity, Action onEndCallback)
        {
            this.leader = leader;
            this.leaderIsVRMode = leaderIsVR;
            this.follower = follower;
            this.followerIsVRMode = followerIsVR;
            this.intensity = intensity;
            // Each binding connects a timeline source object to an object in the scene; bindings
            // must be set before Play so the tracks resolve.
            for (int i = 0; i < bindings.Length; i++)
            {
                director.SetGenericBinding(bindings[i].SourceObject, bindings[i].ObjectReference);
            }
            gestureFinished += onEndCallback;
            // The stopped handler must be attached before Play so that the callback and destroy
            // happen after the playback ends.
            director.stopped += DirectorStopped;
            director.initialTime = initialTime;
            // The wrap mode is only overridden in VR mode, for example Hold keeps the last frame
            // so the gesture lasts until it is stopped.
            if (Platforms.DesktopPlatform.CurrentMode == Platforms.DesktopPlatform.Mode.VR && OverrideWrapModeInVR)
            {
                director.extrapolationMode = WrapModeVR;
            }
            director.Play();
        }

        /// <summary>
        /// Stops the gesture animation.
        /// </summary>
        public void StopGesture()
        {
            // Stopping raises the director's stopped event, which runs the finish callback and
            // destroys this object.
            director.Stop();
        }

        /// <summary>
        /// Invokes the finish callback and destroys the gesture object.
        /// </summary>
        private void DirectorStopped(PlayableDirector director)
        {
            gestureFinished?.Invoke();
            Destroy(gameObject);
        }
    }
}
