/*
 * Coordinates avatar gestures across networked clients by keeping one static playing-state record
 * per client id and driving an instantiated director for each gesture. Local requests (PlayLocal,
 * StopLocal, or the heuristics run in Update) change that table, start or stop a director and send
 * a reliable message. The listeners registered once the session is ready apply the same steps for
 * gestures reported by other clients. Solo gestures involve one avatar; buddy gestures pick a
 * leader and a follower who share one director. When the local avatar plays, PrepareLocal
 * restricts input and installs a heuristic, and the director's end callback, OnGestureEnd,
 * restores input and marks the record stopped.
 */
using Zensatra.Avatars;
using Zensatra.Avatars.Gestures;
using Zensatra.Avatars.Gestures.Heuristics;
using Zensatra.Input;
using Zensatra.Managers;
using Zensatra.Network;
using Zensatra.Platforms;
using Zensatra.Protocol;
using Message = Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using Zensatra.Protocol.Proto.Avatar;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Systems.Avatar
{
    [InstantiateOnStart]
    public class AvatarGestureSystem : ZensatraManager<AvatarGestureSystem>
    {
        /// <summary>
        /// Per-client gesture record. In a buddy gesture the leader's and follower's records hold
        /// the same Director instance.
        /// </summary>
        private struct State
        {
            public bool Playing;
            public bool IsVRMode;
            public AvatarGestureDirector Director;
            public AvatarGestureInfo Gesture;
        }

        [Tooltip("Available gestures list.")]
        [SerializeField]
        private AvatarGestureList gestureList;
        [Tooltip("Heuristics which are run when no gestures are running (VR only).")]
        [SerializeField]
        private AvatarGestureHeuristic vrHeuristic = null;

        /// <summary>
        /// Heuristic currently driving the local player, at most one at a time. PrepareLocal or
        /// RunHeuristic sets it, and it is cleared when the local gesture ends, when the heuristic
        /// returns RemoveHeuristic, on scene load and on a platform mode change.
        /// </summary>
        private AvatarGestureHeuristic heuristic = null;

        /// <summary>
        /// Static and keyed by client id. An entry is kept after its gesture ends, with Playing
        /// false, and is removed only when that remote avatar leaves; the whole table is cleared
        /// when the session becomes ready.
        /// </summary>
        private static readonly Dictionary<uint, State> states = new Dictionary<uint, State>();
        /// <summary>
        /// Keyed by gesture asset name and filled in Awake; it is static so the static
        /// GetResponseTo can read it.
        /// </summary>
        private static Dictionary<string, AvatarGestureInfo> gestures = null;
        private uint LocalId => SessionClient.Instance.ClientId;
        public static bool LocalIsVRMode => DesktopPlatform.CurrentMode == DesktopPlatform.Mode.VR;
        public static event Action LocalPlay;
        public static event Action LocalStop;

        //==========
        // Systems
        //==========

        protected override void Awake()
        {
            base.Awake();

            // Build gesture and state dictionaries
            gestures = new Dictionary<string, AvatarGestureInfo>();
            // Without an assigned list the dictionary stays empty, so every play request and
            // incoming gesture is ignored.
            if (gestureList)
            {
                foreach (AvatarGestureAsset asset in gestureList.GestureAssets)
                {
                    // Dictionary.Add throws if two assets share a name.
                    gestures.Add(asset.name, asset.GetInfo());
                }
            }
        }

        private void OnEnable()
        {
            SceneManager.SceneLoaded += OnSceneLoaded;
            RemoteClients.ClientAvatarAdd += OnRemoteAvatarAdd;
            RemoteClients.ClientAvatarRemove += OnRemoteAvatarRemove;
            DesktopPlatform.ModeChange += OnDesktopPlatformModeChange;
        }

        private void OnDisable()
        {
            SceneManager.SceneLoaded -= OnSceneLoaded;
            RemoteClients.ClientAvatarAdd -= OnRemoteAvatarAdd;
            RemoteClients.ClientAvatarRemove -= OnRemoteAvatarRemove;
            DesktopPlatform.ModeChange -= OnDesktopPlatformModeChange;
        }

        private void Start()
        {
            SessionClient.Instance.OnReady(() =>
            {
                // Drops any records from before this session, so only the listeners below and
                // later local plays fill the table.
                states.Clear();

                SessionClient.Instance.ListenReliable<AvatarGestureEvent>(Message.Avatar.PlayGesture, (gesture) =>
                {
                    // if gesture exists and its prefab is not null
                    if (gestures.TryGetValue(gesture.Name, out AvatarGestureInfo info) && info.DirectorPrefab)
                    {
                        // For each participant, the local client uses the live platform mode and a
                        // remote client uses RemoteClients' view of its mode.
                        bool clientIsVR = gesture.ClientId == LocalId ? LocalIsVRMode : RemoteClients.Instance.IsVRMode(gesture.ClientId);
                        bool targetIsVR = gesture.TargetId == LocalId ? LocalIsVRMode : RemoteClients.Instance.IsVRMode(gesture.TargetId);
                        // A solo gesture always replaces whatever the sender was playing, because
                        // the stop is forced.
                        if (gesture.Type == AvatarGestureEvent.Types.GestureType.Solo)
                        {
                            // Play solo gesture
                            StopInternal(gesture.ClientId, true);
                            PlayInternal(gesture.ClientId, clientIsVR, info, gesture.InitialTime, gesture.Intensity); //this executes the gesture
                        }
                        else if (IsClientPlayingGesture(gesture.ClientId, gesture.Name) && IsClientPlayingGesture(gesture.TargetId, gesture.Name))
                        {
                            // Already playing this gesture, do not play again
                            Debug.Log($"AvatarGestureSystem: Users {gesture.ClientId} and {gesture.TargetId} are already playing gesture {gesture.Name}, will not cancel.");
                        }
                        else
                        {
                            // Determine which client adopts the new gesture
                            StopInternal(gesture.ClientId, true);
                            StopInternal(gesture.TargetId, true);
                            // The target leads if it is the local client. Otherwise the sender
                            // leads only when it is in VR and the target is not. Example: a VR
                            // sender and a remote desktop target make the sender the leader; a
                            // desktop sender, or two VR clients, make the target the leader.
                            uint leaderId = gesture.TargetId == LocalId ? gesture.TargetId :
                                (clientIsVR && !targetIsVR) ? gesture.ClientId : gesture.TargetId;
                            bool leaderIsVR = leaderId == gesture.TargetId ? targetIsVR : clientIsVR;
                            uint followerId = leaderId == gesture.TargetId ? gesture.ClientId : gesture.TargetId;
                            bool followerIsVR = leaderId == gesture.TargetId ? clientIsVR : targetIsVR;

                            // Check if the leader should use the response gesture instead of the indicated one
                            if (leaderId == gesture.TargetId
                                && !string.IsNullOrEmpty(info.TargetGestureOverride)
                                && gestures.TryGetValue(info.TargetGestureOverride, out AvatarGestureInfo targetGestureOverride))
                            {
                                PlayInternal(leaderId, leaderIsVR, followerId, followerIsVR,
                                    targetGestureOverride, gesture.InitialTime, gesture.Intensity);
                            }
                            else
                            {
                                PlayInternal(leaderId, leaderIsVR, followerId, followerIsVR,
                                    info, gesture.InitialTime, gesture.Intensity);
                            }
                        }
                    }
                });

                SessionClient.Instance.ListenReliable<AvatarGestureEvent>(Message.Avatar.StopGesture, (gesture) =>
                {
                    // A stop message is forced, so it ends even a gesture that is not cancelable.
                    StopInternal(gesture.ClientId, true);
                });

                // Listen to new remote clients playing gestures
                SessionClient.Instance.ListenReliable<ClientIdentity>(Message.Avatar.RequestGesture, (identity) =>
                {
                    // The request carries the id of the client being asked, so only that client
                    // answers; a null identity counts as id 0.
                    if ((identity?.ClientId ?? 0u) == LocalId)
                    {
                        SendStatus();
                    }
                });

                // Listen to remote clients who responded that they are playing gestures
                SessionClient.Instance.ListenReliable<AvatarGestureEvent>(Message.Avatar.ResponseGesture, (gesture) =>
                {
                    // Records the reported gesture without a Director and without overwriting an
                    // existing entry, so a gesture already known for that client takes precedence.
                    if (gestures.TryGetValue(gesture.Name, out AvatarGestureInfo info) && !states.ContainsKey(gesture.ClientId))
                    {
                        states.Add(gesture.ClientId, new State() { Playing = true, Gesture = info });
                    }
                });
            }, true);
        }

        private void Update()
        {
            // Nothing runs until the local avatar exists.
            if (!Avatars.Avatars.Local)
            {
                return;
            }

            // If we have a heuristic being executed, run it
            if (heuristic)
            {
                HeuristicResult result = heuristic.Execute();
                switch (result.Decision)
                {
                    case HeuristicResult.Result.Continue:
                        break;
                    case HeuristicResult.Result.Stop:
                        StopLocal();
                        break;
                    case HeuristicResult.Result.Play:
                        // A target of 0 means the heuristic chose a solo gesture.
                        if (result.Target == 0)
                        {
                            PlayLocal(result.Gesture);
                        }
                        else
                        {
                            PlayLocal(result.Gesture, result.Target, result.TargetIsVR);
                        }
                        break;
                    case HeuristicResult.Result.RemoveHeuristic:
                        heuristic = null;
                        break;
                    default:
                        Debug.LogError("AvatarGestureSystem::Update: Unhandled result!");
                        break;
                }
            }
            // If we don't have a heuristic being executed, execute the VR heuristics if available
            // This isn't done for KBAM players since we don't currently have a way to interrupt it
            else if (!IsClientPlayingGesture(LocalId) && DesktopPlatform.CurrentMode != DesktopPlatform.Mode.KBAM && VRInput.Instance)
            {
                vrHeuristic.Reset();
                RunHeuristic(vrHeuristic);
            }
        }

        /// <summary>
        /// Asks the newly added client to report its running gesture; that client replies through
        /// SendStatus and the ResponseGesture listener stores the result.
        /// </summary>
        private void OnRemoteAvatarAdd(uint clientId, Avatars.Avatar avatar)
        {
            // Request status from remote client
            SessionClient.Instance.SendReliable(Message.Avatar.RequestGesture, new ClientIdentity() { ClientId = clientId });
        }

        private void OnRemoteAvatarRemove(uint clientId, Avatars.Avatar avatar)
        {
            // Stop gesture immediately and remove state
            if (states.TryGetValue(clientId, out State state))
            {
                StopInternal(clientId, true);
                states.Remove(clientId);
            }
        }

        private void OnSceneLoaded(bool isUIScene)
        {
            // Scene loads and platform mode changes both end the local gesture the same way.
            OnGenericStopLocalEvent();
        }

        private void OnDesktopPlatformModeChange(DesktopPlatform.Mode mode)
        {
            OnGenericStopLocalEvent();
        }

        private void OnGenericStopLocalEvent()
        {
            Debug.Log("AvatarGestureSystem::OnGenericStopLocalEvent");
            
            // The forced stop always succeeds, so a StopGesture message is always sent, and the
            // heuristic is dropped even when no gesture was playing.
            StopLocal(true);
            heuristic = null;
        }

        /// <summary>
        /// Runs from the director's end callback, once for each participant.
        /// </summary>
        private void OnGestureEnd(uint clientId)
        {
            if (clientId == LocalId)
            {
                // Reset input modes
                if (states.TryGetValue(clientId, out State endState) ? !endState.IsVRMode : DesktopPlatform.CurrentMode == DesktopPlatform.Mode.KBAM)
                {
                    KBAMPlatform.Animator.enabled = true;
                    KBAMPlatform.TryRestoreInputMode(this);
                }
                else
                {
                    Tools.VR.Navigation.SetTeleportEnabled(true, true);
                    Tools.VR.Navigation.SetTeleportEnabled(true, false);
                    Tools.VR.Navigation.SetSnapTurnEnabled(true, true);
                    Tools.VR.Navigation.SetSnapTurnEnabled(true, false);
                    Tools.VR.Navigation.SetTabletNavigationEnabled(true, true);
                    Tools.VR.Navigation.SetTabletNavigationEnabled(true, false);
                }

                // Reset heuristic
                heuristic = null;

                // Invoke event
                LocalStop?.Invoke();
            }

            // Set state to stopped
            if (states.ContainsKey(clientId))
            {
                // The entry is replaced rather than removed, which clears its Director and Gesture
                // and keeps the client id known to OnRemoteAvatarRemove.
                states[clientId] = new State() { Playing = false };
            }
        }


        /// <summary>
        /// Replies only while the local client is playing; the name lets the requester record which
        /// gesture is running.
        /// </summary>
        private void SendStatus() // sends a "response gesture"
        {
            if (states.TryGetValue(LocalId, out State state) && state.Playing)
            {
                SessionClient.Instance.SendReliable(Message.Avatar.ResponseGesture, new AvatarGestureEvent()
                {
                    ClientId = LocalId,
                    Name = state.Gesture.Name
                });
            }
        
        }

        /// <summary>
        /// Applies the input limits a gesture needs before it plays locally; OnGestureEnd reverses
        /// them. The heuristic field is replaced by the gesture's own heuristic even when that is
        /// null.
        /// </summary>
        private void PrepareLocal(AvatarGestureInfo gesture)
        {
            // Prepare input and heuristics
            if (!LocalIsVRMode)
            {
                KBAMPlatform.Animator.enabled = false;
                if (!gesture.AllowsKBAMNavigation)
                {
                    KBAMPlatform.SetMode(KBAMPlatform.Mode.Select, this);
                }

                heuristic = gesture.KBAMHeuristic;
            }
            else
            {
                if (!gesture.AllowsTeleport)
                {
                    Tools.VR.Navigation.SetTeleportEnabled(false, true);
                    Tools.VR.Navigation.SetTeleportEnabled(false, false);
                }
                if (!gesture.AllowsSnapTurn)
                {
                    Tools.VR.Navigation.SetSnapTurnEnabled(false, true);
                    Tools.VR.Navigation.SetSnapTurnEnabled(false, false);
                }
                if (!gesture.AllowsTabletNavigation)
                {
                    Tools.VR.Navigation.SetTabletNavigationEnabled(false, true);
                    Tools.VR.Navigation.SetTabletNavigationEnabled(false, false);
                }

                heuristic = gesture.VRHeuristic;
            }
            if (heuristic)
            {
                heuristic.Reset();
            }

            // Invoke event
            LocalPlay?.Invoke();
        }

        /// <summary>
        /// Local solo play. It does nothing if the name is unknown, the gesture has no prefab, or
        /// the local gesture in progress cannot be cancelled, because the unforced StopInternal
        /// returns false only in that case.
        /// </summary>
        private void PlayInternal(string name, float intensity)
        {
            Debug.Log("AvatarGestureSystem::PlayInternal: Gesture " + name);

            if (gestures.TryGetValue(name, out AvatarGestureInfo gesture))
            {
                if (gesture.DirectorPrefab)
                {
                    if (Instance.StopInternal(LocalId)) //if you're not playing any gestures, StopInternal will return true
                    {
                        // if all checks pass, update states, start playing gesture, send message
                        float initialTime = GetInitialTime(gesture);
                        Instance.PlayInternal(LocalId, LocalIsVRMode, gesture, initialTime, intensity);

                        // Send a message
                        SessionClient.Instance.SendReliable(Message.Avatar.PlayGesture, new AvatarGestureEvent() //send message
                        {
                            ClientId = LocalId,
                            Name = gesture.Name,
                            Type = AvatarGestureEvent.Types.GestureType.Solo,
                            InitialTime = initialTime,
                            Intensity = intensity
                        });
                    }
                }
            }
            }

        /// <summary>
        /// Local buddy play with the local client as leader. Both the local client and the target
        /// must be stoppable; the message carries the target so receivers can choose roles with the
        /// same rule.
        /// </summary>
        private void PlayInternal(uint targetId, bool targetIsVR, string name, float intensity)
        {
            Debug.Log($"AvatarGestureSystem::PlayInternal: Gesture {name}, Target {targetId}");

            if (gestures.TryGetValue(name, out AvatarGestureInfo gesture))
            {
                if (gesture.DirectorPrefab && StopInternal(LocalId) && StopInternal(targetId))
                {
                    // Play or request gesture
                    float initialTime = GetInitialTime(gesture);
                    PlayInternal(LocalId, LocalIsVRMode, targetId, targetIsVR, gesture, initialTime, intensity);

                    // Send a message
                    SessionClient.Instance.SendReliable(Message.Avatar.PlayGesture, new AvatarGestureEvent()
                    {
                        ClientId = LocalId,
                        Name = gesture.Name,
                        Type = AvatarGestureEvent.Types.GestureType.Buddy,
                        TargetId = targetId,
                        InitialTime = initialTime,
                        Intensity = intensity
                    });
                }
            }
        }

        /// <summary>
        /// Solo play for any client. The state is recorded before the avatar lookup, and an avatar
        /// that is missing only logs an error and returns.
        /// </summary>
        private void PlayInternal(uint clientId, bool clientIsVR, AvatarGestureInfo gesture, float initialTime, float intensity)
        {
            // Instantiate director and set state
            State state = new State();
            AvatarGestureDirector director = Instantiate(gesture.DirectorPrefab);
            state.Playing = true;
            state.Director = director;
            state.Gesture = gesture;
            state.IsVRMode = clientIsVR;
            if (states.ContainsKey(clientId)) states[clientId] = state;
            else states.Add(clientId, state);

            // Play
            bool isLocal = clientId == LocalId;
            Avatars.Avatar leader = isLocal ? Avatars.Avatars.Local : RemoteClients.Instance.GetAvatar(clientId);
            if (leader == null)
            {
                Debug.LogError($"AvatarGestureSystem::PlayInternal: Avatar not found with client ID {clientId}!");
                return;
            }

            // For the local avatar the live platform mode wins over the flag passed in.
            bool leaderIsVR = isLocal ? LocalIsVRMode : clientIsVR;
            if (isLocal)
            {
                PrepareLocal(gesture);
            }

            // A solo gesture passes no follower; the end callback marks this client stopped.
            director.PlayGesture(leader, leaderIsVR, null, false, initialTime, intensity, () =>
            {
                OnGestureEnd(clientId);
            });
        }

        /// <summary>
        /// Buddy play. A single director is written into both records, so stopping either
        /// participant through StopInternal stops the shared director.
        /// </summary>
        private void PlayInternal(uint leaderId, bool leaderIsVR, uint followerId, bool followerIsVR, AvatarGestureInfo gesture, float initialTime, float intensity)
        {
            // Instantiate director and set state
            State leaderState = new State();
            State followerState = new State();
            AvatarGestureDirector director = Instantiate(gesture.DirectorPrefab);
            leaderState.Playing = true;
            leaderState.Director = director;
            leaderState.Gesture = gesture;
            leaderState.IsVRMode = leaderIsVR;
            if (states.ContainsKey(leaderId)) states[leaderId] = leaderState;
            else states.Add(leaderId, leaderState);
            followerState.Playing = true;
            followerState.Director = director;
            followerState.Gesture = gesture;
            followerState.IsVRMode = followerIsVR;
            if (states.ContainsKey(followerId)) states[followerId] = followerState;
            else states.Add(followerId, followerState);

            // Play
            bool isLocal = leaderId == LocalId;
            Avatars.Avatar leader = isLocal ? Avatars.Avatars.Local : RemoteClients.Instance.GetAvatar(leaderId);
            if (leader == null)
            {
                Debug.LogError($"AvatarGestureSystem::PlayInternal: Leader not found with client ID {leaderId}!");
                return;
            }
            // The follower is looked up only among remote clients.
            Avatars.Avatar follower = RemoteClients.Instance.GetAvatar(followerId);
            if (follower == null)
            {
                Debug.LogError($"AvatarGestureSystem::PlayInternal: Follower not found with client ID {followerId}!");
                return;
            }
            // Only a local leader gets input preparation and heuristics.
            if (isLocal)
            {
                PrepareLocal(gesture);
            }

            // One end callback closes both participants' records.
            director.PlayGesture(leader, leaderIsVR, follower, followerIsVR, initialTime, intensity, () =>
            {
                OnGestureEnd(leaderId);
                OnGestureEnd(followerId);
            });
        }

        /// <summary>
        /// Returns false only when the client is playing a gesture that is not cancelable and the
        /// stop is not forced; otherwise it stops the director if there is one and returns true.
        /// The record itself is left unchanged here, and OnGestureEnd marks it stopped.
        /// </summary>
        private bool StopInternal(uint clientId, bool force = false) //called at the start of playinternal, so whenever you attempt to play a gesture
        {
            bool result = true;
            if (states.TryGetValue(clientId, out State state))
            {
                if (state.Playing && !state.Gesture.IsCancelable && !force)
                {
                    result = false;
                }
                else if (state.Director != null)
                {
                    Debug.Log($"AvatarGestureSystem::StopInternal: Director {state.Director.name}, Target {clientId}");
                    state.Director.StopGesture();
                }
            }
            return result;
        }

        // sets current one to HGD i.e. sets HGD to override any others. If current heuristic is null, will always be assigned. Will not override current heuristic if it's not null.
        private void RunHeuristic(AvatarGestureHeuristic heuristic) 
        {
            if (!this.heuristic)
            {
                Debug.Log("AvatarGestureSystem::RunHeuristic: Heuristic " + heuristic);
                this.heuristic = heuristic;
            }
        }

        /// <summary>
        /// Desktop gestures start at time 0; in VR they start at the gesture's configured offset.
        /// Only the local mode is checked because only local plays call this.
        /// </summary>
        private static float GetInitialTime(AvatarGestureInfo gesture)
        {
            return LocalIsVRMode ? gesture.InitialTimeInVRMode : 0.0f;
        }

        // Called from UI, heuristics, etc.
        public static void PlayLocal(string name, float intensity = 0.5f)
        {
            if (Instance)
            {
                Instance.PlayInternal(name, intensity);
            }
            else
            {
                Debug.LogError("AvatarGestureSystem::PlayLocal: No Instance found!");
            }
        }

        public static void PlayLocal(string name, uint targetId, bool targetIsVR, float intensity = 0.5f)
        {
            if (Instance)
            {
                Instance.PlayInternal(targetId, targetIsVR, name, intensity);
            }
            else
            {
                Debug.LogError("AvatarGestureSystem::PlayLocal: No Instance found!");
            }
        }

        /// <summary>
        /// The stop message is sent only if the local stop was allowed; an unforced stop of a
        /// non-cancelable gesture sends nothing.
        /// </summary>
        public static void StopLocal(bool force = false)
        {
            if (Instance)
            {
                if (Instance.StopInternal(SessionClient.Instance.ClientId, force))
                {
                    SessionClient.Instance.SendReliable(Message.Avatar.StopGesture, new AvatarGestureEvent()
                    {
                        ClientId = SessionClient.Instance.ClientId
                    });
                }
            }
            else
            {
                Debug.LogError("AvatarGestureSystem::StopLocal: No Instance found!");
            }
        }

        public static bool IsClientPlayingGesture(uint clientId)
        {
            return states.TryGetValue(clientId, out State state) && state.Playing;
        }

        /// <summary>
        /// Matches by exact, case-sensitive name equality and only while the gesture is still
        /// playing.
        /// </summary>
        public static bool IsClientPlayingGesture(uint clientId, string gesture)
        {
            return states.TryGetValue(clientId, out State state) && state.Playing &&
                state.Gesture.Name.Equals(gesture);
        }

        /// <summary>
        /// On false both outputs keep their defaults, null and false.
        /// </summary>
        public static bool TryGetPlayingGesture(uint clientId, out string gesture, out bool isVRMode)
        {
            gesture = null;
            isVRMode = false;
            if (states.TryGetValue(clientId, out State state) && state.Playing)
            {
                gesture = state.Gesture.Name;
                isVRMode = state.IsVRMode;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true for any known gesture, even one whose ResponseTo is null or empty.
        /// </summary>
        public static bool GetResponseTo(string gesture, out string responseTo)
        {
            responseTo = null;
            if (gestures.TryGetValue(gesture, out AvatarGestureInfo info))
            {
                responseTo = info.ResponseTo;
                return true;
            }
            return false;
        }
    }
}
