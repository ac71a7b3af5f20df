/*
 * Keeps the local avatar's nickname in PlayerPrefs under NicknameKey and sends it to the local
 * avatar as an Identity event on the head. On enable, a saved nickname is re-applied and shown in
 * the input field. Handlers are also attached to the Avatars local events: identity events
 * received later update the input field, and setting a local avatar resends the stored nickname.
 * Update shows or hides the tooltip 0.1 seconds after focus changes, and only in KBAM mode.
 */
using System.Collections;
using Zensatra.Auth;
using Zensatra.Avatars;
using Zensatra.Platforms;
using Zensatra.Tablet;
using Zensatra.Managers;
using Zensatra.Protocol.Proto.Avatar;
using UnityEngine;
using EventType = Zensatra.Protocol.Proto.Avatar.EventType;
using Event = Zensatra.Protocol.Proto.Avatar.Event;

namespace Zensatra.UI
{
    public class AvatarIdentityUI : MonoBehaviour
    {
        [Tooltip("Tooltip which is shown when the inputfield is selected.")]
        [SerializeField]
        private GameObject toolTip;

        private TabletMode mode = TabletMode.KBAM;

        /// <summary>
        /// Target state of the delayed tooltip toggle that is pending or last run. Update compares
        /// focus with it, so a coroutine starts only when focus changes, not on every frame.
        /// </summary>
        private bool nextToolTipState;
        /// <summary>
        /// Handle of the pending toggle. It is stopped before a new one starts, so a quick focus
        /// and unfocus leaves only the latest state applied, and it is cleared once the toggle
        /// finishes.
        /// </summary>
        private Coroutine toolTipActivationCoroutine;

        public const string NicknameKey = "Avatar.Nickname";

        public TextInputField NicknameInput;

        private void Awake()
        {
        }

        private void OnEnable()
        {
            var nickname = GetNickname();
            if (!string.IsNullOrEmpty(nickname))
            {
                SetNickname(nickname);
                NicknameInput.text = nickname;
            }
            Zensatra.Avatars.Avatars.LocalSet += OnFirstPersonAvatarSet;
            Zensatra.Avatars.Avatars.LocalEvent += OnFirstPersonAvatarEvent;
        }

        private void OnDisable()
        {
            if(ZensatraManager<Zensatra.Avatars.Avatars>.HasInstance)
            {
                Zensatra.Avatars.Avatars.LocalSet -= OnFirstPersonAvatarSet;
                Zensatra.Avatars.Avatars.LocalEvent -= OnFirstPersonAvatarEvent;
            }
        }

        private void Update()
        {
            if (mode == TabletMode.KBAM)
            {
                if (toolTip != null)
                {
                    if (NicknameInput.isFocused && !nextToolTipState)
                    {
                        if (toolTipActivationCoroutine is not null)
                        {
                            StopCoroutine(toolTipActivationCoroutine);
                        }

                        toolTipActivationCoroutine = StartCoroutine(LatentToolTipSetActive(true));
                    }
                    else if (!NicknameInput.isFocused && nextToolTipState)
                    {
                        if (toolTipActivationCoroutine is not null)
                        {
                            StopCoroutine(toolTipActivationCoroutine);
                        }

                        toolTipActivationCoroutine = StartCoroutine(LatentToolTipSetActive(false));
                    }
                }
            }
        }

        private IEnumerator LatentToolTipSetActive(bool active)
        {
            // Set before the delay so the next Update already sees the new target and does not
            // start a second coroutine.
            nextToolTipState = active;
            yield return new WaitForSeconds(0.1f);
            toolTip.SetActive(active);
            toolTipActivationCoroutine = null;
        }

        private void OnFirstPersonAvatarEvent(EventType eventType, BodyPart bodyPart, Event e, bool @internal)
        {
            if(e.Identity is not null)
            {
                NicknameInput.SetTextWithoutNotify(e.Identity.Nickname);
            }
        }

        private void OnFirstPersonAvatarSet()
        {
            // Resends the stored nickname so a newly set local avatar carries it; an empty stored
            // value goes out as an empty nickname.
            UpdateAvatarNickname(GetNickname());
        }

        public void SetTabletMode(TabletMode mode)
        {
            this.mode = mode;
        }


        /// <summary>
        /// In VR mode this call returns without effect; in every other mode it hands the nickname
        /// to SetNicknameVR.
        /// </summary>
        public void SetNickname(string nickname)
        {
            if (mode == TabletMode.VR)
            {
                return;
            }
            else
            {
                SetNicknameVR(nickname);
            }
        }

        public void SetNicknameVR(string nickname)
        {
            // A non-empty nickname is stored and sent. An empty or null one falls back to the
            // authenticated user's name, and if that is unavailable too (no AuthenticationTools
            // instance or an empty name), nothing is stored or sent.
            if(!string.IsNullOrEmpty(nickname))
            {
                PlayerPrefs.SetString(NicknameKey, nickname);
                UpdateAvatarNickname(nickname);
            } else
            {
                string defaultNickname = ZensatraManager<AuthenticationTools>.Instance?.authenticatedUser.Name;
                if (!string.IsNullOrEmpty(defaultNickname))
                {
                    PlayerPrefs.SetString(NicknameKey, defaultNickname);
                    UpdateAvatarNickname(defaultNickname);
                }
            }
        }

        public static string GetNickname()
        {
            return PlayerPrefs.GetString(NicknameKey);
        }

        public static void ClearNickname()
        {
            string blank = "";
            PlayerPrefs.SetString(NicknameKey, blank);
            UpdateAvatarNickname(blank);

        }

        public static void SetDefaultNickname()
        {
            string defaultNickname = ZensatraManager<AuthenticationTools>.Instance?.authenticatedUser.Name;
            if (!string.IsNullOrEmpty(defaultNickname))
            {
                PlayerPrefs.SetString(NicknameKey, defaultNickname);
                UpdateAvatarNickname(defaultNickname);
            }
        }

        /// <summary>
        /// Builds an Identity event for the head, with null turned into an empty nickname, and
        /// passes it to the local avatar. It then stores the same value under NicknameKey so
        /// GetNickname and OnFirstPersonAvatarSet see it.
        /// </summary>
        public static void UpdateAvatarNickname(string nickname)
        {
            var identityEvent = new Event
            {
                Identity = new IdentityEvent
                {
                    Nickname = nickname ?? ""
                }
            };
            Zensatra.Avatars.Avatars.SetLocalEvent(EventType.Identity, BodyPart.Head, identityEvent, false, true);

            PlayerPrefs.SetString(NicknameKey, nickname);
        }
    }
}
