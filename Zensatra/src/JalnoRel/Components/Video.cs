/*
 * Bridges video player windows and a message channel: JSON requests on the VideoPlayer topics are
 * decoded, routed by instance id to a registered UI.Video, and turned into view actions or queued
 * partial player states. Players join through the static Register call and are keyed by ControlId;
 * their StateChange and MetadataReady events push outgoing SetState and SetMetadata messages.
 * Update polls all registered players about ten times a second and resends state only when it has
 * drifted from the last snapshot sent or its presentation status changed. Presentation start and
 * stop events resend state for every player. New windows are spawned from a prefab at the tablet
 * spawn point, or in front of the avatar head in KBAM desktop mode.
 */
using Zensatra.JalnoRel.UI;
using Zensatra.Platforms;
using Zensatra.Media.Objects;
using Zensatra.Managers;
using static Zensatra.JalnoRel.UI.Tablet;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.JalnoRel.Components
{
    public class Video : ZensatraManager<Video>
    {
        /// <summary>
        /// Topic names for incoming requests and, for SetState and SetMetadata, outgoing
        /// notifications; the listener set in OnEnable must match the one removed in OnDisable.
        /// </summary>
        private const string OpenViewTopic = "VideoPlayer.OpenView";
        private const string CloseViewTopic = "VideoPlayer.CloseView";
        private const string HideContentTopic = "VideoPlayer.HideContent";
        private const string ShowContentTopic = "VideoPlayer.ShowContent";
        private const string SetMutedTopic = "VideoPlayer.SetMuted";
        private const string SetVolumeTopic = "VideoPlayer.SetVolume";
        private const string PlayTopic = "VideoPlayer.Play";
        private const string PauseTopic = "VideoPlayer.Pause";
        private const string SetLoopTopic = "VideoPlayer.SetLoop";
        private const string SeekTopic = "VideoPlayer.Seek";
        private const string MetadataRequestTopic = "VideoPlayer.MetadataRequest";
        private const string SetPresentationActiveTopic = "VideoPlayer.SetPresentationActive";
        private const string SetStateTopic = "VideoPlayer.SetState";
        private const string SetMetadataTopic = "VideoPlayer.SetMetadata";

        /// <summary>
        /// Payload of an open request: the full starting playback state for a brand new player,
        /// plus whether it should start out presenting.
        /// </summary>
        private struct OpenViewMessage
        {
            public string url;
            public string inventoryItemId;
            public double time;
            public double duration;
            public bool playing;
            public bool paused;
            public bool looped;
            public float volume;
            public bool muted;
            public float playbackRate;
            public bool presenting;
        }
        /// <summary>
        /// Minimal payload read by every handler; instanceId is a decimal string that GetInstanceId
        /// parses to the int key of instances, so a non-numeric id makes int.Parse throw.
        /// </summary>
        private struct SimpleMessage
        {
            public string instanceId;
        }
        private struct UrlMessage
        {
            public string instanceId;
            public string url;
        }
        /// <summary>
        /// Plain copy of the media layer's metadata whose field names become the JSON keys of the
        /// outgoing SetMetadata message.
        /// </summary>
        private struct Metadata
        {
            public double duration;
            public int durationFrames;
            public float frameRate;
            public bool hasAudio;

            public Metadata(Media.Objects.VideoPlayer.Metadata source)
            {
                duration = source.Duration;
                durationFrames = source.DurationFrames;
                frameRate = source.FrameRate;
                hasAudio = source.HasAudio;
            }

            public override string ToString()
            {
                return $"Duration {duration}, DurationInFrames {durationFrames}, FrameRate {frameRate}, HasAudio {hasAudio}";
            }
        }

        /// <summary>
        /// Serializable snapshot of a player's state; it is both sent out and kept in prevSentState
        /// as the baseline that AreEqual compares later states against.
        /// </summary>
        public struct State
        {
            public double time;
            public int frame;
            public float playbackRate;
            public float volume;
            public bool muted;
            public bool playing;
            public bool paused;
            public bool finished;
            public bool loop;
            public bool buffering;
            public bool seeking;
            public bool sharing;
            public string inventoryItemId;
            public Media.Objects.VideoPlayer.Range[] bufferedTimes;

            /// <summary>
            /// Reads Value from every nullable field, so the source state must have all of them
            /// set; sharing is supplied separately because it comes from MediaManager, not from the
            /// player.
            /// </summary>
            public State(Media.Objects.VideoPlayer.State state, bool sharing)
            {
                time = state.Time.Value;
                frame = state.Frame.Value;
                playbackRate = state.PlaybackRate.Value;
                volume = state.Volume.Value;
                muted = state.IsMuted.Value;
                playing = state.IsPlaying.Value;
                paused = state.IsPaused.Value;
                finished = state.IsFinished.Value;
                loop = state.IsLooping.Value;
                buffering = state.IsBuffering.Value;
                seeking = state.IsSeeking.Value;
                this.sharing = sharing;
                bufferedTimes = state.BufferedTimes;
                inventoryItemId = state.InventoryItemId;
            }
        }

        private struct SeekMessage
        {
            public string instanceId;
            public double time;
            public bool commit;
        }
        private struct VolumeMessage
        {
            public string instanceId;
            public float volume;
        }

        private struct MuteMessage
        {
            public string instanceId;
            public bool muted;
        }

        private struct LoopMessage
        {
            public string instanceId;
            public bool loop;
        }

        private struct PresentationMessage
        {
            public string instanceId;
            public bool active;
        }

        /// <summary>
        /// presenting is not assigned by SendState, which carries the presentation status in
        /// state.sharing instead.
        /// </summary>
        private struct StateMessage
        {
            public string instanceId;
            public State state;
            public bool presenting;
        }

        private struct MetadataMessage
        {
            public string instanceId;
            public Metadata metadata;
        }

        /// <summary>
        /// Registered players keyed by ControlId; entries are only added in RegisterInternal and
        /// removed in UnregisterInternal.
        /// </summary>
        private Dictionary<int, UI.Video> instances = new Dictionary<int, UI.Video>();
        /// <summary>
        /// Last snapshot sent per ControlId, written by SendState before each send so Update always
        /// compares against what listeners last received.
        /// </summary>
        private Dictionary<int, State> prevSentState = new Dictionary<int, State>();
        /// <summary>
        /// Drift tolerances for AreEqual; maxTimeDelta is also handed to each player when it
        /// registers.
        /// </summary>
        private int maxFrameDelta = 15;
        private double maxTimeDelta = 0.5;
        /// <summary>
        /// Seconds between state polls in Update, so 0.1 gives roughly ten checks per second.
        /// </summary>
        private float updateInterval = 0.1f;
        private float nextUpdate;
        [SerializeField] private UI.Video videoPlayerPrefab;

        /// <summary>
        /// Counts nextUpdate down by frame time and, once it reaches zero, checks each player and
        /// resets the timer to updateInterval.
        /// </summary>
        private void Update()
        {
            nextUpdate -= Time.deltaTime;
            if (nextUpdate > 0.0f)
                return;

            using (var it = instances.GetEnumerator())
            {
                while (it.MoveNext())
                {
                    var instance = it.Current;
                    var state = instance.Value.Content.GetCurrentState();
                    // A player with no snapshot yet gets an initial state sent so later frames
                    // have a baseline.
                    if (!prevSentState.TryGetValue(instance.Key, out var prevSent))
                        SendState(instance.Key, state);

                    // Resends when playback drifted past the tolerances or when the player's
                    // presentation status differs from the sharing flag last sent.
                    if (!AreEqual(state, prevSent, maxFrameDelta, maxTimeDelta) || prevSent.sharing != MediaManager.IsPresenting(instance.Value.ContentId))
                        SendState(instance.Key, state);
                }
            }


            nextUpdate = updateInterval;
        }

        private void OnEnable()
        {
            Messaging.AddListener(OpenViewTopic, OpenView);
            Messaging.AddListener(CloseViewTopic, CloseView);
            Messaging.AddListener(HideContentTopic, HideContent);
            Messaging.AddListener(ShowContentTopic, ShowContent);
            Messaging.AddListener(SeekTopic, Seek);
            Messaging.AddListener(PlayTopic, Play);
            Messaging.AddListener(PauseTopic, Pause);
            Messaging.AddListener(SetMutedTopic, SetMuted);
            Messaging.AddListener(SetVolumeTopic, SetVolume);
            Messaging.AddListener(SetLoopTopic, SetLoop);
            Messaging.AddListener(SetPresentationActiveTopic, SetPresentationActive);
            Messaging.AddListener(MetadataRequestTopic, MetadataRequest);
            MediaManager.PresentationStart += OnPresentationEvent;
            MediaManager.PresentationStop += OnPresentationEvent;
        }

        private void OnDisable()
        {
            Messaging.RemoveListener(CloseViewTopic, CloseView);
            Messaging.RemoveListener(HideContentTopic, HideContent);
            Messaging.RemoveListener(ShowContentTopic, ShowContent);
            Messaging.RemoveListener(SeekTopic, Seek);
            Messaging.RemoveListener(PlayTopic, Play);
            Messaging.RemoveListener(PauseTopic, Pause);
            Messaging.RemoveListener(SetMutedTopic, SetMuted);
            Messaging.RemoveListener(SetVolumeTopic, SetVolume);
            Messaging.RemoveListener(SetLoopTopic, SetLoop);
            Messaging.RemoveListener(SetPresentationActiveTopic, SetPresentationActive);
            Messaging.RemoveListener(OpenViewTopic, OpenView);
            Messaging.RemoveListener(MetadataRequestTopic, MetadataRequest);
            MediaManager.PresentationStart -= OnPresentationEvent;
            MediaManager.PresentationStop -= OnPresentationEvent;
        }

        /// <summary>
        /// Looks the player up by the instanceId inside the message; an unknown id is ignored
        /// without any log.
        /// </summary>
        private void CloseView(string message)
        {
            var args = JsonConvert.DeserializeObject<SimpleMessage>(message);
            if (TryGetControl(message, out var player))
                player.Close();
        }

        private void HideContent(string message)
        {
            var args = JsonConvert.DeserializeObject<SimpleMessage>(message);
            if (TryGetControl(message, out var player))
                player.HideContent();
        }

        private void ShowContent(string message)
        {
            var args = JsonConvert.DeserializeObject<SimpleMessage>(message);
            if (TryGetControl(message, out var player))
                player.ShowContent();
        }

        /// <summary>
        /// Each control handler below queues a state carrying only the field its request changes,
        /// leaving the rest of the player state unset.
        /// </summary>
        private void Seek(string message)
        {
            var args = JsonConvert.DeserializeObject<SeekMessage>(message);
            if (TryGetControl(message, out var player))
                player.Content.QueueLocalState(new Media.Objects.VideoPlayer.State
                {
                    Time = args.time
                });
        }
        private void Play(string message)
        {
            var args = JsonConvert.DeserializeObject<SimpleMessage>(message);
            if (TryGetControl(message, out var player))
                player.Content.QueueLocalState(new Media.Objects.VideoPlayer.State
                {
                    IsPlaying = true
                });
        }
        private void Pause(string message)
        {
            var args = JsonConvert.DeserializeObject<SimpleMessage>(message);
            if (TryGetControl(message, out var player))
                player.Content.QueueLocalState(new Media.Objects.VideoPlayer.State
                {
                    IsPaused = true
                });
        }
        private void SetMuted(string message)
        {
            var args = JsonConvert.DeserializeObject<MuteMessage>(message);
            if (TryGetControl(message, out var player))
                player.Content.QueueLocalState(new Media.Objects.VideoPlayer.State
                {
                    IsMuted = args.muted
                });
        }
        private void SetVolume(string message)
        {
            var args = JsonConvert.DeserializeObject<VolumeMessage>(message);
            if (TryGetControl(message, out var player))
                player.Content.QueueLocalState(new Media.Objects.VideoPlayer.State
                {
                    Volume = args.volume
                });
        }
        private void SetLoop(string message)
        {
            var args = JsonConvert.DeserializeObject<LoopMessage>(message);
            if (TryGetControl(message, out var player))
                player.Content.QueueLocalState(new Media.Objects.VideoPlayer.State
                {
                    IsLooping = args.loop
                });
        }

        /// <summary>
        /// Starting always asks MediaManager to present this content; stopping only ends the
        /// current presentation when it belongs to this player's content, otherwise it only logs a
        /// mismatch.
        /// </summary>
        private void SetPresentationActive(string message)
        {
            var args = JsonConvert.DeserializeObject<PresentationMessage>(message);
            if (TryGetControl(message, out var player))
            {
                if (args.active)
                    MediaManager.StartPresentation(player.ContentId, Protocol.Proto.Presentation.Start.Types.Type.Video);
                else if (MediaManager.IsPresenting(player.ContentId))
                    MediaManager.StopCurrentPresentation();
                else
                    Debug.Log("Video::SetPresentationActive: Current presentation mismatch!");
            }
        }

        /// <summary>
        /// Always creates a new player from the prefab and seeds it with the whole requested state,
        /// unlike OpenViewInternal, which reuses a player already showing the content.
        /// </summary>
        private void OpenView(string message)
        {
            var args = JsonConvert.DeserializeObject<OpenViewMessage>(message);
            CreateVideoUI().Initialize(
                 new Media.Objects.VideoPlayer.State
                 {
                     Url = args.url,
                     Time = args.time,
                     Duration = args.duration,
                     IsPlaying = args.playing,
                     IsPaused = args.paused,
                     IsLooping = args.looped,
                     Volume = args.volume,
                     IsMuted = args.muted,
                     PlaybackRate = args.playbackRate,
                     InventoryItemId = args.inventoryItemId
                 }
                , args.presenting);
        }

        /// <summary>
        /// Moves an existing player for contentId back to the spawn point; when none is found, a
        /// new one is created and attached to that content.
        /// </summary>
        private void OpenViewInternal(int contentId)
        {
            Debug.Log($"Video::OpenViewInternal: {contentId}");
            if (TryGetContent(contentId, out var videoUI))
            {
                GetSpawnPositionAndRotation(out var position, out var rotation);
                videoUI.transform.SetPositionAndRotation(position, rotation);
            }
            else
                CreateVideoUI().AttachToContent(contentId, false);
        }

        /// <summary>
        /// Answers a request with metadata first and then the current state, both tagged with the
        /// parsed instance id; an unknown id is logged as an error and nothing is sent.
        /// </summary>
        private void MetadataRequest(string message)
        {
            Debug.Log($"Video::MetadataRequest: {message}");
            var intantanceId = int.Parse(JsonConvert.DeserializeObject<SimpleMessage>(message).instanceId);
            if (TryGetControl(message, out var player))
            {
                SendMetadata(intantanceId, player.Content.GetCurrentMetadata());
                SendState(intantanceId, player.Content.GetCurrentState());
            }
            else
                Debug.LogError($"Video::MetadataRequest: Video {intantanceId} not found!");
        }

        /// <summary>
        /// presentationId is not used; every player's state is resent so all listeners see the new
        /// sharing flags without waiting for the next poll.
        /// </summary>
        private void OnPresentationEvent(string presentationId)
        {
            foreach (var kvp in instances)
                SendState(kvp.Key, kvp.Value.Content.GetCurrentState());
        }

        /// <summary>
        /// Drops the call with an error log when the id is not registered; otherwise it snapshots
        /// the state with the current presentation status, stores it as the new baseline, then
        /// sends it.
        /// </summary>
        private void SendState(int instanceId, Media.Objects.VideoPlayer.State playerState)
        {
            if (!instances.TryGetValue(instanceId, out var player))
            {
                Debug.LogError($"Video::SendState: Unknown instanceId {instanceId}");
                return;
            }

            var presenting = MediaManager.IsPresenting(player.ContentId);
            var state = new State(playerState, presenting);

            if (prevSentState.ContainsKey(instanceId))
                prevSentState[instanceId] = state;
            else
                prevSentState.Add(instanceId, state);

            Debug.Log($"Video::SendState: {instanceId}, {playerState}, sharing {presenting}, activepresentation: {MediaManager.PresentationActive}");
            Messaging.Send(new Message<StateMessage>
            {
                topic = SetStateTopic,
                args = new StateMessage
                {
                    instanceId = instanceId.ToString(),
                    state = state
                }
            });
        }

        private void SendMetadata(int instanceId, Media.Objects.VideoPlayer.Metadata metadata)
        {
            Debug.Log($"Video::SendMetadata: {instanceId}, {metadata}");
            Messaging.Send(new Message<MetadataMessage>
            {
                topic = SetMetadataTopic,
                args = new MetadataMessage
                {
                    instanceId = instanceId.ToString(),
                    metadata = new Metadata(metadata)
                }
            });
        }

        /// <summary>
        /// Event wiring that lets a player push its own state and metadata changes through
        /// SendState and SendMetadata; UnregisterListeners undoes exactly this pair.
        /// </summary>
        private void RegisterListeners(UI.Video player)
        {
            player.StateChange += SendState;
            player.MetadataReady += SendMetadata;
        }

        private void UnregisterListeners(UI.Video player)
        {
            player.StateChange -= SendState;
            player.MetadataReady -= SendMetadata;
        }

        /// <summary>
        /// Dictionary.Add throws if a player with the same ControlId is already registered.
        /// </summary>
        private void RegisterInternal(UI.Video player)
        {
            instances.Add(player.ControlId, player);
            RegisterListeners(player);
            player.SetMaxTimeDelta(maxTimeDelta);
        }

        private void UnregisterInternal(UI.Video player)
        {
            UnregisterListeners(player);
            instances.Remove(player.ControlId);
        }

        /// <summary>
        /// Parses the instance id from the raw message again rather than reusing the caller's
        /// deserialized args; false means no player has that id.
        /// </summary>
        private bool TryGetControl(string message, out UI.Video video)
        {
            video = null;
            if (instances?.TryGetValue(GetInstanceId(message), out video) ?? false)
                return true;
            return false;
        }

        /// <summary>
        /// Linear scan by ContentId returning the first match; null entries are logged and skipped,
        /// and on false video may still hold the last entry visited, so callers must use only the
        /// return value.
        /// </summary>
        private bool TryGetContent(int contentId, out UI.Video video)
        {
            video = null;
            using (var it = instances.GetEnumerator())
            {
                while (it.MoveNext())
                {
                    var instance = it.Current;
                    video = instance.Value;
                    if (video == null)
                        Debug.LogError("Video::TryGetContent: Null instance found!");
                    else if (video.ContentId == contentId)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Static entry points that do nothing when no manager instance exists, so players can call
        /// them unconditionally.
        /// </summary>
        public static void Register(UI.Video video) { if (Instance) Instance.RegisterInternal(video); }
        public static void Unregister(UI.Video video) { if (Instance) Instance.UnregisterInternal(video); }
        public static void OpenView(int contentId) { if (Instance) Instance.OpenViewInternal(contentId); }

        private static int GetInstanceId(string message)
        {
            return int.Parse(JsonConvert.DeserializeObject<SimpleMessage>(message).instanceId);
        }

        private static UI.Video CreateVideoUI()
        {
            GetSpawnPositionAndRotation(out var position, out var rotation);
            return UnityEngine.Object.Instantiate(Instance.videoPlayerPrefab, position, rotation);
        }

        /// <summary>
        /// Returns true only when mute, play, pause and loop flags match, rate and volume are
        /// approximately equal, frames differ by at most maxFrameDelta and time by at most
        /// maxTimeDelta. A null live field never matches: bool flags compare false, numbers fall
        /// back to -1. Example with defaults: time 10.0 to 10.4 and frame 300 to 312 count as
        /// equal; time 10.6 does not, so a new state is sent.
        /// </summary>
        private static bool AreEqual(Media.Objects.VideoPlayer.State a, State b, int maxFrameDelta, double maxTimeDelta)
        {
            if (a.IsMuted == b.muted &&
                a.IsPlaying == b.playing &&
                a.IsPaused == b.paused &&
                a.IsLooping == b.loop &&
                Mathf.Approximately(a.PlaybackRate ?? -1f, b.playbackRate) &&
                Mathf.Approximately(a.Volume ?? -1f, b.volume))
            {
                if (Math.Abs((a.Frame ?? -1) - b.frame) > maxFrameDelta ||
                    Math.Abs((a.Time ?? -1) - b.time) > maxTimeDelta)
                    return false; //frame/time outside the delta thresholds
            }
            else
                return false; //fundamental state is not equal
            return true;
        }

        /// <summary>
        /// Defaults to the tablet's ImageSpawnpoint; in KBAM desktop mode it instead places the
        /// view one unit in front of the local avatar head.
        /// </summary>
        private static void GetSpawnPositionAndRotation(out Vector3 position, out Quaternion rotation)
        {
            position = ImageSpawnpoint.position;
            rotation = ImageSpawnpoint.rotation;
            var avatarHead = Avatars.Avatars.TryGetLocalBodyPart(Protocol.Proto.Avatar.BodyPart.Head).transform;
            if (DesktopPlatform.CurrentMode == DesktopPlatform.Mode.KBAM)
            {
                var camRotation = avatarHead.rotation;
                // Keeps only the y and w components of the head rotation so the view does not take
                // on the head's x and z rotation parts.
                camRotation.x = 0;
                camRotation.z = 0;
                position = avatarHead.position + avatarHead.forward * 1.0f;
                rotation = camRotation;
            }
        }
    }
}
