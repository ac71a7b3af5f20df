/*
 * Wraps an AVProVideo MediaPlayer as a media object that supplies a texture and audio and brings
 * playback in line with requested State snapshots. Requests come in through QueueLocalState,
 * QueueExternalState and QueueTimelineState and wait in single-slot fields. Update starts at most
 * one coroutine at a time, taking local before external before timeline requests. ProcessState
 * opens a new URL, switches play or pause, and seeks only when the drift is beyond a tolerance,
 * then raises StateChange. Loop, rate, mute, volume and inventory id are applied at once by
 * SetImmediateState, and the rendering setup waits for the player's FirstFrameReady event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zensatra.Interfaces;
using RenderHeads.Media.AVProVideo;
using UnityEngine;
using UnityEngine.Events;

namespace Zensatra.Media.Objects {
    public class VideoPlayer : BaseMediaObject, ITextureProducer, IAudioProducer {
        /// <summary>
        /// Raised with the object's Id and a flag that is true for local or user-generated changes.
        /// Player buffering, seeking, stall and finish events raise it with false.
        /// </summary>
        public event Action<int, bool> StateChange;
        public event Action<int> MetadataReady;

        public struct Metadata {
            public double Duration;
            public int DurationFrames;
            public float FrameRate;
            public bool HasAudio;

            public override string ToString() {
                return
                    $"Duration {Duration}, DurationInFrames {DurationFrames}, FrameRate {FrameRate}, HasAudio {HasAudio}";
            }
        }

        /// <summary>
        /// Equality compares both ends as exact doubles, so ranges that differ only by rounding are
        /// not equal.
        /// </summary>
        public struct Range {
            public double start;
            public double end;

            public override string ToString() {
                return $"[{start}-{end}]";
            }

            public override bool Equals(object obj) {
                if (obj == null || !GetType().Equals(obj.GetType())) {
                    return false;
                }

                var range = (Range) obj;
                return start == range.start && end == range.end;
            }

            public override int GetHashCode() {
                return HashCode.Combine(start, end);
            }
        }

        /// <summary>
        /// Used both as a request and as a snapshot. In a request, a null field means "leave this
        /// property alone", while GetCurrentState fills every field.
        /// </summary>
        public struct State {
            public string Url;
            public string InventoryItemId;
            public double? Time;
            public double? Duration;
            public int? Frame;
            public float? PlaybackRate;
            public float? Volume;
            public bool? IsMuted;
            public bool? IsPlaying;
            public bool? IsPaused;
            public bool? IsFinished;
            public bool? IsLooping;
            public bool? IsBuffering;
            public bool? IsSeeking;
            public Range[] BufferedTimes;

            public override string ToString() {
                return
                    $"Url {Url}\nTime {Time}\nDuration {Duration}\nFrame {Frame}\nPlaybackRate {PlaybackRate}\nVolume {Volume}\nIsMuted {IsMuted}\nIsPlaying {IsPlaying}\nIsPaused {IsPaused}\nIsFinished {IsFinished}\nIsLooping {IsLooping}\nIsBuffering {IsBuffering}\nIsSeeking {IsSeeking}\nBufferedTimes {BufferedTimes}\nInventoryItemId {InventoryItemId}";
            }
        }

        public struct TimelineState {
            public double Time;

            public override string ToString() {
                return $"Time {Time}";
            }
        }

        /// <summary>
        /// Only the first request to mute goes through MuteWorkaround; every later mute or unmute
        /// calls the control directly.
        /// </summary>
        private bool firstMute = true;
        /// <summary>
        /// Drift tolerance in seconds. ProcessState uses a zero tolerance while the target is
        /// paused, and ProcessTimelineState compares against it directly in seconds.
        /// </summary>
        private double maxTimeDelta = 0.5;
        /// <summary>
        /// Single-slot queues: a newer request of the same kind overwrites the older one before
        /// Update picks it up.
        /// </summary>
        private State? localStateQueue;
        private State? externalStateQueue;
        private TimelineState? timelineStateQueue;

        /// <summary>
        /// Non-null while a state coroutine runs, which stops Update from starting another one;
        /// each coroutine clears it itself.
        /// </summary>
        private Coroutine processStateCoroutine;

        /// <summary>
        /// Assigned from mediaPlayer.Control in Start, so the helpers that use it depend on Start
        /// having run.
        /// </summary>
        private RenderHeads.Media.AVProVideo.IMediaControl control;

        [Tooltip("Material used by the VideoPlayer.")] [SerializeField]
        Material baseMaterial;

        [SerializeField] MediaPlayer mediaPlayer;
        [SerializeField] ApplyToMaterial applyToMaterial;

        /// <summary>
        /// Reset to false when Open starts loading a URL and set again on the player's
        /// MetaDataReady event.
        /// </summary>
        public bool IsMetadataReady { get; private set; }
        /// <summary>
        /// Set by SetInitParameters; it is null when the parameters were not a State.
        /// </summary>
        public State? InitState { get; private set; }
        public string Url => mediaPlayer.MediaPath.Path;
        public string InventoryItemId { get; private set; }

        void Awake() {
            audio = this;
            texture = this;
        }

        /// <summary>
        /// Copies baseMaterial so that each player draws into its own material instance. An initial
        /// state is put in the external queue rather than applied here, so the next Update runs it
        /// like any remote request.
        /// </summary>
        void Start() {
            Debug.Log("VideoPlayer::Start: time: " + Time.time);
            control = mediaPlayer.Control;
            applyToMaterial.Player = mediaPlayer;
            applyToMaterial.Material = new Material(baseMaterial);
            applyToMaterial.Apply();
            if (InitState.HasValue) {
                InventoryItemId = InitState.Value.InventoryItemId;
                externalStateQueue = InitState;
            }

            Initialize();
        }

        /// <summary>
        /// The listener is attached only while the component is enabled, so player events are
        /// missed while it is disabled.
        /// </summary>
        void OnEnable() {
            mediaPlayer.Events.AddListener(OnMediaPlayerEvent);
        }

        void OnDisable() {
            mediaPlayer.Events.RemoveListener(OnMediaPlayerEvent);
        }

        /// <summary>
        /// A local request clears all three queues, because it replaces any pending remote or
        /// timeline target. An external request gets its immediate settings applied here with
        /// localEvent false, whereas QueueLocalState already applied them for local requests.
        /// </summary>
        void Update() {
            if (processStateCoroutine == null) {
                if (localStateQueue.HasValue) {
                    processStateCoroutine = StartCoroutine(ProcessState(localStateQueue.Value, true));
                    localStateQueue = null;
                    externalStateQueue = null;
                    timelineStateQueue = null;
                }
                else if (externalStateQueue.HasValue) {
                    processStateCoroutine = StartCoroutine(ProcessState(externalStateQueue.Value, false));
                    SetImmediateState(externalStateQueue.Value, false);
                    externalStateQueue = null;
                    timelineStateQueue = null;
                }
                else if (timelineStateQueue.HasValue) {
                    processStateCoroutine = StartCoroutine(ProcessTimelineState(timelineStateQueue.Value));
                    timelineStateQueue = null;
                }
            }
        }

        /// <summary>
        /// textureConsumers comes from the base class; with no consumers list, nothing is
        /// refreshed.
        /// </summary>
        void RefreshTextureConsumers() {
            if (textureConsumers == null) {
                return;
            }

            foreach (var tc in textureConsumers) {
                tc.SetSource(this);
            }
        }

        void InitializeRendering() {
            SetAspectRatio();
            applyToMaterial.ForceUpdate();
            RefreshTextureConsumers();
        }

        /// <summary>
        /// Scales the material relative to a 1920x1080 frame and centres it with offset 0.5 - 0.5 *
        /// scale. For example, 1920x1080 gives scale (1,1) and offset (0,0). A 1920x540 source
        /// gives scaledAspect 0.5, so the else branch sets scale (1,2) and offset (0,-0.5).
        /// </summary>
        void SetAspectRatio() {
            var width = mediaPlayer.Info.GetVideoWidth();
            var height = mediaPlayer.Info.GetVideoHeight();
            var aspect = height / width;
            var scaledWidth = width / 1920f;
            var scaledHeight = height / 1080f;
            var scaledAspect = scaledHeight / scaledWidth;
            Debug.Log(
                $"VideoPlayer::SetAspectRatio: Original resolution [{width}, {height}], aspect ratio {aspect}, scaled resolution [{scaledWidth}, {scaledHeight}], aspect ratio {scaledAspect}");
            if (scaledAspect >= 1d) {
                applyToMaterial.Scale = new Vector2(scaledAspect, 1);
                applyToMaterial.Offset = new Vector2(0.5f - 0.5f * scaledAspect, 0);
            }
            else {
                applyToMaterial.Scale = new Vector2(1, 1 / scaledAspect);
                applyToMaterial.Offset = new Vector2(0, 0.5f - 0.5f / scaledAspect);
            }
        }

        /// <summary>
        /// Ignores events from any player other than this one. MetadataReady handlers run before
        /// IsMetadataReady becomes true.
        /// </summary>
        void OnMediaPlayerEvent(RenderHeads.Media.AVProVideo.MediaPlayer mp,
            RenderHeads.Media.AVProVideo.MediaPlayerEvent.EventType et, ErrorCode errorCode) {
            if (!mp.Equals(mediaPlayer)) {
                return;
            }

            switch (et) {
                case RenderHeads.Media.AVProVideo.MediaPlayerEvent.EventType.MetaDataReady:
                    MetadataReady?.Invoke(Id);
                    IsMetadataReady = true;
                    break;
                case RenderHeads.Media.AVProVideo.MediaPlayerEvent.EventType.FirstFrameReady:
                    Debug.Log("VideoPlayer::Start: FirstFrameReady: " + Time.time);
                    InitializeRendering();
                    break;
                case RenderHeads.Media.AVProVideo.MediaPlayerEvent.EventType.FinishedPlaying:
                case RenderHeads.Media.AVProVideo.MediaPlayerEvent.EventType.Stalled:
                case RenderHeads.Media.AVProVideo.MediaPlayerEvent.EventType.StartedSeeking:
                case RenderHeads.Media.AVProVideo.MediaPlayerEvent.EventType.FinishedSeeking:
                case RenderHeads.Media.AVProVideo.MediaPlayerEvent.EventType.StartedBuffering:
                case RenderHeads.Media.AVProVideo.MediaPlayerEvent.EventType.FinishedBuffering:
                    StateChange?.Invoke(Id, false);
                    break;
            }
        }

        /// <summary>
        /// The as-cast turns any argument that is not a boxed State into null.
        /// </summary>
        protected override void SetInitParameters(object parameters) {
            InitState = parameters as State?;
        }

        protected override void DestroyInternal() {
            Destroy(gameObject);
        }

        public override MediaObjectType GetMediaObjectType() {
            return MediaObjectType.Video;
        }

        /// <summary>
        /// Reads the texture from the per-instance material copy made in Start.
        /// </summary>
        public Texture GetTexture() {
            return applyToMaterial.Material.GetTexture("_MainTex");
        }

        public Material GetMaterial() {
            return applyToMaterial.Material;
        }

        /// <summary>
        /// The out parameter hides the field, so this.mediaPlayer is used to reach the field. The
        /// method returns true in every case.
        /// </summary>
        public bool TryGetSource(out MediaPlayer mediaPlayer) {
            Debug.Log($"VideoPlayer::TryGetSource: {this.mediaPlayer}");
            mediaPlayer = this.mediaPlayer;
            return true;
        }

        /// <summary>
        /// Snapshots the current state once, so all later comparisons in this coroutine use the
        /// values from before any open, play or seek it performs.
        /// </summary>
        IEnumerator ProcessState(State next, bool localEvent) {
            var current = GetCurrentState();

            // An empty or null Url never reopens the media.
            if (!string.IsNullOrEmpty(next.Url) && current.Url != next.Url) {
                yield return Open(next.Url);
            }

            // When the clip has finished and play is requested, the play-pause-play sequence
            // restarts it. Each step waits until the control reports the new state.
            if (current.IsFinished.GetValueOrDefault() && next.IsPlaying.GetValueOrDefault()) {
                yield return Play();
                yield return Pause();
                yield return Play();
            }
            else if (!current.IsPlaying.GetValueOrDefault() && next.IsPlaying.GetValueOrDefault()) {
                yield return Play();
            }
            else if (!current.IsPaused.GetValueOrDefault() && next.IsPaused.GetValueOrDefault()) {
                yield return Pause();
            }

            // A paused target, or a current paused state when the request leaves IsPaused unset,
            // uses a tolerance time of zero, so any drift that converts to a frame count above it
            // triggers a seek.
            int maxDeltaFrame =
                Helper.ConvertTimeSecondsToFrame((next.IsPaused ?? current.IsPaused).GetValueOrDefault()
                    ? 0
                    : maxTimeDelta, mediaPlayer.Info.GetVideoFrameRate());
            int deltaFrame = 0;
            // Time takes priority over Frame. With neither set, deltaFrame stays 0 and no seek
            // happens.
            if (next.Time.HasValue) {
                deltaFrame = Helper.ConvertTimeSecondsToFrame(
                    Math.Abs(next.Time.GetValueOrDefault() - current.Time.GetValueOrDefault()),
                    mediaPlayer.Info.GetVideoFrameRate());
            }
            else if (next.Frame.HasValue) {
                deltaFrame = Math.Abs(next.Frame.GetValueOrDefault() - current.Frame.GetValueOrDefault());
            }

            if (deltaFrame > maxDeltaFrame) {
                if (next.Time.HasValue) {
                    yield return Seek(next.Time.Value);
                }
                else if (next.Frame.HasValue) {
                    yield return Seek(next.Frame.Value);
                }
            }

            // Cleared before the event so a handler may queue another state that Update can start
            // on the next frame; a frame passes first, so the field is cleared only after Update
            // has stored this coroutine in it, even when nothing above waited.
            yield return null;
            processStateCoroutine = null;
            StateChange?.Invoke(Id, localEvent);
        }

        /// <summary>
        /// Seeks only when the target differs from the current time by more than maxTimeDelta
        /// seconds. Unlike ProcessState, it does not raise StateChange.
        /// </summary>
        IEnumerator ProcessTimelineState(TimelineState next) {
            Debug.Log($"VideoPlayer::ProcessTimelineState: {next}");
            var current = GetCurrentState();
            if (Math.Abs(next.Time - current.Time.GetValueOrDefault()) > maxTimeDelta) {
                yield return Seek(next.Time);
            }

            yield return null;
            processStateCoroutine = null;
        }

        /// <summary>
        /// Waits with no timeout until the control reports it can play. Until then the gate stays
        /// set and Update starts no other state. The play-then-pause afterwards leaves the new
        /// media paused.
        /// </summary>
        IEnumerator Open(string url) {
            Debug.Log("VideoPlayer::Open: " + url + ", time: " + Time.time);
            IsMetadataReady = false;
            mediaPlayer.OpenMedia(MediaPathType.AbsolutePathOrURL, url, false);
            while (!control.CanPlay()) {
                yield return null;
            }

            yield return Play();
            yield return Pause();
            Debug.Log("VideoPlayer::Open: CanPlay, time: " + Time.time);
        }

        /// <summary>
        /// Yields once per frame until the control reports that it is playing.
        /// </summary>
        IEnumerator Play() {
            Debug.Log("VideoPlayer::Play");
            control.Play();
            while (!control.IsPlaying()) {
                yield return null;
            }
        }

        /// <summary>
        /// Yields once per frame until the control reports that it is paused.
        /// </summary>
        IEnumerator Pause() {
            Debug.Log("VideoPlayer::Pause");
            control.Pause();
            while (!control.IsPaused()) {
                yield return null;
            }
        }

        /// <summary>
        /// Yields once per frame while the control reports that it is seeking.
        /// </summary>
        IEnumerator Rewind() {
            Debug.Log("VideoPlayer::Rewind");
            control.Rewind();
            while (control.IsSeeking()) {
                yield return null;
            }
        }

        /// <summary>
        /// Converts seconds to a frame at the video's frame rate, so both seek forms end in a frame
        /// seek.
        /// </summary>
        IEnumerator Seek(double time) {
            Debug.Log($"VideoPlayer::Seek: Time {time}");
            var frame = Helper.ConvertTimeSecondsToFrame(time, mediaPlayer.Info.GetVideoFrameRate());
            yield return Seek(frame);
        }

        /// <summary>
        /// Clamps to [0, max frame], so a target of -3 seeks to frame 0 and one past the end seeks
        /// to the last frame.
        /// </summary>
        IEnumerator Seek(int frame) {
            Debug.Log($"VideoPlayer::Seek: Frame {frame}");
            var clampedFrame = Mathf.Clamp(frame, 0, mediaPlayer.Info.GetMaxFrameNumber());
            control.SeekToFrame(clampedFrame);
            while (control.IsSeeking()) {
                yield return null;
            }
        }

        /// <summary>
        /// Sets the mute, flips it on the next frame, and sets it back on the frame after that;
        /// StateChange is raised only after the third call. The control is checked each time
        /// because the steps span several frames.
        /// </summary>
        IEnumerator MuteWorkaround(bool mute, bool userGenerated) {
            if (control != null) {
                control.MuteAudio(mute);
            }

            yield return null;
            if (control != null) {
                control.MuteAudio(!mute);
            }

            yield return null;
            if (control != null) {
                control.MuteAudio(mute);
            }

            StateChange?.Invoke(Id, userGenerated);
        }

        /// <summary>
        /// Applies the rate directly and reports it without waiting for the player to confirm it.
        /// </summary>
        void SetPlaybackRate(float rate, bool userGenerated) {
            Debug.Log($"VideoPlayer::SetPlaybackRate: {rate}");
            control.SetPlaybackRate(rate);
            StateChange?.Invoke(Id, userGenerated);
        }

        /// <summary>
        /// Clears firstMute before starting the coroutine, so only one mute request ever uses the
        /// workaround.
        /// </summary>
        void SetMute(bool mute, bool userGenerated) {
            Debug.Log($"VideoPlayer::SetMuted: {mute}, first time {firstMute}");
            if (mute && firstMute) {
                firstMute = false;
                StartCoroutine(MuteWorkaround(mute, userGenerated));
            }
            else {
                control.MuteAudio(mute);
                StateChange?.Invoke(Id, userGenerated);
            }
        }

        void SetVolume(float volume, bool userGenerated) {
            Debug.Log($"VideoPlayer::SetVolume: {volume}");
            control.SetVolume(volume);
            StateChange?.Invoke(Id, userGenerated);
        }

        void SetLoop(bool loop, bool userGenerated) {
            Debug.Log($"VideoPlayer::SetLooping: {loop}");
            control.SetLooping(loop);
            StateChange?.Invoke(Id, userGenerated);
        }

        /// <summary>
        /// Only stored on this component; the player itself is not told about it.
        /// </summary>
        void SetInventoryItemId(string inventoryItemId, bool userGenerated) {
            Debug.Log("VideoPlayer::SetInventoryItemId: " + inventoryItemId);
            InventoryItemId = inventoryItemId;
            StateChange?.Invoke(Id, userGenerated);
        }

        /// <summary>
        /// Each setting is applied only when the request sets it and it differs from the snapshot;
        /// the nullable comparisons are lifted, so a null request value never matches a set current
        /// value.
        /// </summary>
        void SetImmediateState(State state, bool localEvent) {
            var current = GetCurrentState();

            if (!string.IsNullOrEmpty(state.InventoryItemId) && state.InventoryItemId != current.InventoryItemId) {
                SetInventoryItemId(state.InventoryItemId, localEvent);
            }

            if (state.IsLooping.HasValue && current.IsLooping != state.IsLooping) {
                SetLoop(state.IsLooping.Value, localEvent);
            }

            if (state.PlaybackRate.HasValue && current.PlaybackRate != state.PlaybackRate) {
                SetPlaybackRate(state.PlaybackRate.Value, localEvent);
            }

            if (state.IsMuted.HasValue && current.IsMuted != state.IsMuted) {
                SetMute(state.IsMuted.Value, localEvent);
            }

            // When the request has no Volume, the expression becomes current.Volume !=
            // current.Volume, which is false. That is why .Value below is only reached when Volume
            // is set.
            if ((state.Volume ?? current.Volume) != current.Volume) {
                SetVolume(state.Volume.Value, localEvent);
            }
        }

        /// <summary>
        /// Copies the player's buffered ranges into new Range values. The array is empty when
        /// nothing is buffered.
        /// </summary>
        Range[] GetBufferedTimes() {
            var times = mediaPlayer.Control.GetBufferedTimes();
            var result = new Range[times.Count];
            for (int i = 0; i < times.Count; i++) {
                result[i].start = times[i].StartTime;
                result[i].end = times[i].EndTime;
            }

            return result;
        }

        /// <summary>
        /// Goes through the local path, so it overrides any pending external or timeline request.
        /// </summary>
        public void PausePlayback() {
            QueueLocalState(new State() {IsPaused = true});
        }

        /// <summary>
        /// Immediate settings take effect at once. Only requests that need the coroutine replace
        /// the local queue, so a volume-only state never overwrites a pending seek.
        /// </summary>
        public void QueueLocalState(State state) {
            Debug.Log($"VideoPlayer::QueueLocalState: {state}");
            SetImmediateState(state, true);
            if (ShouldQueue(state)) {
                localStateQueue = state;
            }
        }

        /// <summary>
        /// Immediate settings here are postponed until Update takes the request from the queue.
        /// </summary>
        public void QueueExternalState(State state) {
            Debug.Log($"VideoPlayer::QueueExternalState: {state}");
            if (ShouldQueue(state)) {
                externalStateQueue = state;
            }
        }

        /// <summary>
        /// Stored without a ShouldQueue check; a local or external request started before it clears
        /// it.
        /// </summary>
        public void QueueTimelineState(TimelineState state) {
            timelineStateQueue = state;
        }

        public bool IsPlaying() {
            return control.IsPlaying();
        }

        public bool IsBuffering() {
            return control.IsBuffering();
        }

        /// <summary>
        /// Reads every property from the player at call time, including a freshly allocated
        /// buffered-ranges array, so callers should not expect the values to stay current.
        /// </summary>
        public State GetCurrentState() {
            var state = new State() {
                Url = mediaPlayer.MediaPath.Path,
                InventoryItemId = InventoryItemId,
                Time = mediaPlayer.Control.GetCurrentTime(),
                Duration = mediaPlayer.Info.GetDuration(),
                Frame = mediaPlayer.Control.GetCurrentTimeFrames(),
                PlaybackRate = mediaPlayer.PlaybackRate,
                Volume = mediaPlayer.Control.GetVolume(),
                IsMuted = mediaPlayer.Control.IsMuted(),
                IsPlaying = IsPlaying(),
                IsPaused = mediaPlayer.Control.IsPaused(),
                IsFinished = mediaPlayer.Control.IsFinished(),
                IsLooping = mediaPlayer.Control.IsLooping(),
                IsSeeking = mediaPlayer.Control.IsSeeking(),
                IsBuffering = IsBuffering(),
                BufferedTimes = GetBufferedTimes()
            };
            return state;
        }

        public Metadata GetCurrentMetadata() {
            return new Metadata() {
                Duration = mediaPlayer.Info.GetDuration(),
                DurationFrames = mediaPlayer.Info.GetDurationFrames(),
                FrameRate = mediaPlayer.Info.GetVideoFrameRate(),
                HasAudio = mediaPlayer.Info.HasAudio()
            };
        }

        /// <summary>
        /// Affects only requests processed after this call; a coroutine already running keeps its
        /// computed tolerance only for ProcessState, which read the field before any waiting.
        /// </summary>
        public void SetMaxTimeDelta(double maxTimeDelta) {
            Debug.Log($"VideoPlayer::SetMaxTimeDelta: {maxTimeDelta}");
            this.maxTimeDelta = maxTimeDelta;
        }

        /// <summary>
        /// True only for requests that need the coroutine (open, seek, play or pause). For example,
        /// a state with just Volume and IsMuted returns false.
        /// </summary>
        static bool ShouldQueue(State state) {
            return !string.IsNullOrEmpty(state.Url) || state.Frame.HasValue || state.Time.HasValue ||
                   state.IsPlaying.HasValue || state.IsPaused.HasValue;
        }
    }
}
