/*
 * Bridges a local video player object to the shared presentation protocol as protobuf video
 * states. A presenter's StartPresentation snapshots the player and subscribes to its StateChange
 * event, and a joiner's JoinPresentation applies the received complete state and then subscribes
 * the same way. Remote updates reach UpdatePresentation and are queued onto the player either as
 * full states or as time-only timeline states. Local user changes leave through
 * UpdatePresentationInternal as complete states. prevState is shared by start, join and the change
 * handler, so a snapshot equal to the last one recorded is not sent again.
 */
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Protocol.Proto.MediaObject;
using Zensatra.Media.Objects;
using UnityEngine;

namespace Zensatra.Media.Presentation
{
    /// <summary>
    /// Syncs playback state of a local video player with remote participants, forwarding only
    /// user-initiated changes that differ from the last state sent.
    /// </summary>
    public class VideoPlayer : BaseMediaPresentation
    {
        private Zensatra.Media.Objects.VideoPlayer videoPlayer;

        private Zensatra.Protocol.Proto.MediaObject.VideoState prevState; // Used to gate duplicate events

        public VideoPlayer(string id, uint sourceClientId, IMediaObject sourceMediaObject)
            : base(id, Zensatra.Protocol.Proto.Presentation.Start.Types.Type.Video, sourceClientId, sourceMediaObject)
        {
            // The `as` cast leaves this field null when the source media object is of any other
            // type.
            videoPlayer = sourceMediaObject as Zensatra.Media.Objects.VideoPlayer;
        }
        
        protected override bool IsPersistent()
        {
            return false;
        }

        protected override bool CanReuse()
        {
            return true;
        }

        protected override bool JoinPresentation(MediaObjectState state)
        {
            // A joiner takes the presenter's complete state, then forwards its own changes.
            if (state.Video?.StateCase != VideoState.StateOneofCase.CompleteState)
            {
                Debug.LogError($"VideoPlayer::JoinPresentation: Unknown state {state}");
                return false;
            }

            // Seeding prevState with the received snapshot means a later local user event that
            // yields the same values is dropped rather than echoed back.
            prevState = state.Video;
            videoPlayer.QueueExternalState(ConvertToState(state.Video.CompleteState));
            videoPlayer.StateChange += OnVideoPlayerStateChange;
            return true;
        }

        protected override bool StartPresentation(out MediaObjectState state)
        {
            // Before metadata is ready, the player's current state may be incomplete, so its
            // initial state is used instead.
            Zensatra.Media.Objects.VideoPlayer.State currentState = videoPlayer.GetCurrentState();

            Debug.Log($"VideoPlayer::StartPresentation: Sending {currentState}");

            // With metadata ready the URL comes from the player's Url property; the InitState
            // branch instead takes the URL stored inside that state through the one-argument
            // overload.
            if (videoPlayer.IsMetadataReady)
            {
                prevState = ConvertToState(videoPlayer.Url, currentState);
            }
            else if (videoPlayer.InitState.HasValue)
            {
                prevState = ConvertToState(videoPlayer.InitState.Value);
            }
            else
            {
                Debug.LogError($"VideoPlayer::StartPresentation: Failed to get video player state!");
                state = null;
                // Returning here leaves StateChange unsubscribed, so a failed start forwards
                // nothing later.
                return false;
            }

            state = new MediaObjectState()
            {
                Video = prevState
            };
            
            // Subscribing only after prevState is set means the first user event is compared
            // against the start snapshot.
            videoPlayer.StateChange += OnVideoPlayerStateChange;
            
            return true;
        }
        
        protected override void UpdatePresentation(MediaObjectState state)
        {
            // A missing Video field falls through to the default case and is only logged.
            switch (state.Video?.StateCase ?? VideoState.StateOneofCase.None)
            {
                case VideoState.StateOneofCase.CompleteState:
                    videoPlayer.QueueExternalState(ConvertToState(state.Video.CompleteState));
                    break;
                case VideoState.StateOneofCase.TimelineState:
                    // Timeline updates carry only a time and leave prevState untouched, so the
                    // next user event is compared against the last complete state.
                    videoPlayer.QueueTimelineState(ConvertToState(state.Video.TimelineState));
                    break;
                default:
                    Debug.LogError($"VideoPlayer::UpdatePresentation: Unknown state {state}");
                    break;
            }
        }

        protected override void StopPresentation()
        {
            // Unsubscribing first means any StateChange raised by the pause below is not
            // forwarded.
            videoPlayer.StateChange -= OnVideoPlayerStateChange;
            videoPlayer.PausePlayback();
        }

        /// <summary>
        /// Protobuf value equality compares every field, so any change in time, volume or similar
        /// fields is sent.
        /// </summary>
        private void OnVideoPlayerStateChange(int id, bool userEvent)
        {
            if (!userEvent)
            {
                return; // Only forward user events
            }
            
            // Builds a fresh complete snapshot from the player's current state rather than from
            // the event, whose only data are an id and the user flag.
            var newState = ConvertToState(videoPlayer.Url, videoPlayer.GetCurrentState());
            
            // Ignore duplicates
            if (newState.Equals(prevState))
            {
                Debug.Log($"VideoPlayer::OnVideoPlayerStateChange: Ignoring duplicate state!");
                return;
            }
            
            // Recorded before sending, so the next event is compared against this snapshot.
            prevState = newState;
            
            Debug.Log($"VideoPlayer::OnVideoPlayerStateChange: Updating state {prevState}!");
            
            UpdatePresentationInternal(new MediaObjectState()
            {
                Video = newState
            });
        }
        
        private static VideoState ConvertToState(Zensatra.Media.Objects.VideoPlayer.State state)
        {
            return ConvertToState(state.Url, state);
        }
        
        /// <summary>
        /// Unset optional fields become zero or false, so a missing volume is sent as 0.
        /// </summary>
        private static VideoState ConvertToState(string url, Zensatra.Media.Objects.VideoPlayer.State state)
        {
            // For example, IsPlaying null, IsPaused true and Time null give State Paused with Time
            // 0, because a null IsPlaying counts as not playing.
            return new VideoState
            {
                CompleteState = new VideoCompleteState
                {
                    Url = url,
                    State = ConvertToPlayState(state),
                    Time = state.Time.GetValueOrDefault(),
                    Duration = state.Duration.GetValueOrDefault(),
                    Loop = state.IsLooping.GetValueOrDefault(),
                    Muted = state.IsMuted.GetValueOrDefault(),
                    PlaybackRate = state.PlaybackRate.GetValueOrDefault(),
                    Volume = state.Volume.GetValueOrDefault(),
                    InventoryItemId = state.InventoryItemId
                }
            };
        }
        
        private static Zensatra.Media.Objects.VideoPlayer.State ConvertToState(VideoCompleteState state)
        {
            // Both playback flags come from one enum: Playing gives IsPlaying true and IsPaused
            // false, Paused gives the reverse, and any other value sets both to false.
            return new Zensatra.Media.Objects.VideoPlayer.State
            {
                Url = state.Url,
                Time = state.Time,
                Duration = state.Duration,
                PlaybackRate = state.PlaybackRate,
                Volume = state.Volume,
                IsMuted = state.Muted,
                IsPlaying = state.State == VideoPlaybackState.Playing,
                IsPaused = state.State == VideoPlaybackState.Paused,
                IsLooping = state.Loop,
                InventoryItemId = state.InventoryItemId
            };
        }
        
        private static Zensatra.Media.Objects.VideoPlayer.TimelineState ConvertToState(VideoTimelineState state)
        {
            // Only the time is copied; the receiving player seeks without changing URL, rate or
            // volume.
            return new Zensatra.Media.Objects.VideoPlayer.TimelineState
            {
                Time = state.Time
            };
        }

        /// <summary>
        /// Anything not playing, including stopped or unknown, is reported as Paused.
        /// </summary>
        private static VideoPlaybackState ConvertToPlayState(Zensatra.Media.Objects.VideoPlayer.State state)
        {
            // A null IsPlaying reads as false, so a state that never reported playback maps to
            // Paused.
            if (state.IsPlaying.GetValueOrDefault())
                return VideoPlaybackState.Playing;
            return VideoPlaybackState.Paused;
        }
    }
}
