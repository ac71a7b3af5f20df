/*
 * Hides remote avatars that come within a radius of the local avatar's root and shows them again
 * once they move out. While enabled, it keeps a list of remote avatars that have a root body part,
 * filled from Avatars.Remotes and kept current by the RemoteAdd and RemoteRemove events. Each
 * frame it compares squared distances against SqrRadius. Visibility changes are sent as Visibility
 * events on the avatar, and StateChanged tells listeners such as PersonalSpaceVisualisation when
 * the state or radius changes. Disabling makes every tracked avatar visible again.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Zensatra.Avatars.Behaviours;

namespace Zensatra.Avatars
{
    [RequireComponent(typeof(PersonalSpaceHandler))]
    public class PersonalSpaceProtection : MonoBehaviour
    {
#pragma warning disable 0649
        public Action<PsPState> StateChanged;

        /// <summary>
        /// Radii for Small, Medium and Large, in that order; SetRadius squares the chosen entry.
        /// </summary>
        public float[] SizeOptions = new float[3];
        public GameObject PsPVisualsPrefab;
#pragma warning restore 0649

        public PsPState State;
        public float SqrRadius
        {
            get;
            private set;
        }
        public Action<bool> PsPEnabled;

        private Transform localAvatar;
        private GameObject pspVisuals;

        private List<PsPAvatar> currentAvatars = new List<PsPAvatar>();

        private void OnEnable()
        {
            // State returns to Small on every enable, but SqrRadius keeps whatever SetRadius last
            // set.
            State = PsPState.Small;
            StateChanged?.Invoke(State);

            TryFindAvatar();
            if(pspVisuals == null) {
                pspVisuals = Instantiate(PsPVisualsPrefab, transform);
            }

            currentAvatars.Clear();
            foreach(Avatar a in Avatars.Remotes) {
                AddNewAvatar(a);
            }

            Avatars.RemoteAdd += AddNewAvatar;
            Avatars.RemoteRemove += RemoveAvatarFromList;
        }

        private void OnDisable()
        {
            State = PsPState.None;
            // Visibility is restored before unsubscribing, so no tracked avatar stays hidden once
            // protection is off.
            foreach(PsPAvatar pa in currentAvatars) {
                SetOtherAvatarVisible(pa);
            }

            Avatars.RemoteAdd -= AddNewAvatar;
            Avatars.RemoteRemove -= RemoveAvatarFromList;

            StateChanged?.Invoke(State);
            Destroy(pspVisuals);
        }

        private void Update()
        {
            // Until the local root exists, each frame retries the lookup instead of checking
            // distances.
            if(localAvatar != null) {
                CheckOtherAvatarPositions();
            } else {
                TryFindAvatar();
            }
        }

        private void CheckOtherAvatarPositions()
        {
            for(int i = 0; i < currentAvatars.Count; i++) {

                var dir = currentAvatars[i].Transform.position - localAvatar.position;
                
                // For example, a SizeOptions[0] of 1.5 gives SqrRadius 2.25. An avatar 1.2 away
                // has 1.44 and is hidden, while one 2 away has 4 and is shown. A distance exactly
                // on the radius changes nothing, and with SqrRadius 0 no avatar is hidden.
                if(dir.sqrMagnitude < SqrRadius) {
                    SetOtherAvatarInvisible(currentAvatars[i]);
                } else if(dir.sqrMagnitude > SqrRadius) {
                    SetOtherAvatarVisible(currentAvatars[i]);
                }
            }
        }

        private void SetOtherAvatarVisible(PsPAvatar a)
        {
            // Checking the current flag first means an event is sent only when visibility changes,
            // not every frame.
            if(a.Root.Visible) {
                return;
            }

            SetAvatarVisibility(a.Avatar, true);
        }

        private void SetOtherAvatarInvisible(PsPAvatar a)
        {
            if(!a.Root.Visible) {
                return;
            }

            SetAvatarVisibility(a.Avatar, false);
        }

        private void TryFindAvatar()
        {
            var root = Avatars.Local.TryGetBodyPart(Protocol.Proto.Avatar.BodyPart.Root);
            localAvatar = root != null ? root.transform : null;
        }

        private void AddNewAvatar(Avatar a)
        {
            // Avatars without a root body part are skipped, because both the distance check and
            // the visibility flag come from the root.
            var root = a.TryGetBodyPart(Protocol.Proto.Avatar.BodyPart.Root);
            if(root == null) {
                return;
            }

            PsPAvatar newAvatar = new PsPAvatar();
            newAvatar.Avatar = a;
            newAvatar.Transform = root.transform;
            newAvatar.Root = root.GetComponent<VisilibityBehaviour>();

            if(currentAvatars.Contains(newAvatar) == false) {
                currentAvatars.Add(newAvatar);
            }
        }

        private void RemoveAvatarFromList(Avatar a)
        {
            // Walks backwards so that RemoveAt does not skip entries.
            for(int i = currentAvatars.Count - 1; i >= 0; i--) {
                if(a == currentAvatars[i].Avatar) {
                    currentAvatars.RemoveAt(i);
                }
            }
        }

        private void SetAvatarVisibility(Avatar avatar, bool visible)
        {
            avatar.SetEvent(
                Protocol.Proto.Avatar.EventType.Visibility,
                Protocol.Proto.Avatar.BodyPart.Root,
                new Protocol.Proto.Avatar.Event {
                    Visibility = new Protocol.Proto.Avatar.VisibilityEvent {
                        Visible = visible
                    }
                },
                true,
                true);
        }

        /// <summary>
        /// States not listed keep a radius of 0. State itself is not assigned here; only SqrRadius
        /// and the StateChanged event reflect the argument.
        /// </summary>
        public void SetRadius(PsPState state)
        {
            float radius = 0f;

            switch(state) {
                case PsPState.None: radius = 0f; break;
                case PsPState.Small: radius = SizeOptions[0]; break;
                case PsPState.Medium: radius = SizeOptions[1]; break;
                case PsPState.Large: radius = SizeOptions[2]; break;
            }

            SqrRadius = radius * radius;
            StateChanged?.Invoke(state);
        }
    }
}
