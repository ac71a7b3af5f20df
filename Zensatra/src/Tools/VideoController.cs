/*
 * Keeps an AVPro MediaPlayer in step with a networked video state made of url, play state, frame,
 * volume and loop. SetState is the single entry for changes: it skips identical states, stops any
 * running coroutines and starts SetStateRoutine, which reopens media on a url change, waits for
 * playback and the first frame, then pauses and seeks as needed. Play, Pause, Stop, SetVolume and
 * SetLoop build a state from current values and pass it through SetState. While this object holds
 * authority and is playing, LateUpdate raises StateUpdated every tenth of a second.
 */
using Zensatra.Network;
using Zensatra.Protocol.Proto;
using RenderHeads.Media.AVProVideo;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Tools
{
	[RequireComponent(typeof(MediaPlayer), typeof(NetworkIdentity))]
	public class VideoController : MonoBehaviour, Interfaces.IObjectContextMulti
	{
		/// <summary>
		/// Frames of drift between WantedFrame and the player's frame accepted without seeking;
		/// with WantedFrame 100, a current frame of 112 is left alone and 120 triggers a seek.
		/// </summary>
		static private long PlayPosErrorTolerance = 15;
		/// <summary>
		/// Seconds between StateUpdated raises from LateUpdate.
		/// </summary>
		static private float StateUpdateInterval = 0.1f;

		private NetworkIdentity identity;
		private MediaPlayer player;
		private ApplyToMesh applyToMesh;
		[SerializeField]
		private GameObject loadingIndicator;

		[SerializeField] private bool stretchToFitScreen;

		public bool Loop { get; private set; }
		/// <summary>
		/// Flags shared by the coroutines: preparing covers PlayRoutine, frameBeingSet covers
		/// SetFrameRoutine, and pausing covers only PauseVideoPlayer; SetStateRoutine clears all
		/// three because StopAllCoroutines can end a routine before it clears its own flag.
		/// </summary>
		private bool isPlaying, preparing, pausing, frameBeingSet;
		private string url = "";

		public Action<VideoController> StateUpdated;
		public long WantedFrame { get; set; }
		public Video.Types.State WantedState { get; private set; }
		private float nextSendTime;
		/// <summary>
		/// Set by the FirstFrameReady event and cleared when media is closed or the url changes;
		/// the routines wait on it before seeking.
		/// </summary>
		private bool firstFrameReady;
		/// <summary>
		/// Follows the Stalled and Unstalled events; routines waiting for playback keep waiting
		/// while it is true.
		/// </summary>
		private bool videoStalled;
		public event Action<string> UrlChange;
		/// <summary>
		/// The setter hides the loading indicator and raises UrlChange on every assignment, even
		/// when the value is unchanged.
		/// </summary>
		public string Url
		{
			get { return this.url; }
			set
			{
				this.loadingIndicator.SetActive(false);
				this.url = value;
				UrlChange?.Invoke(this.url);
			}
		}

		public float Volume
		{
			get
			{
				return player.AudioVolume;
			}
			private set
			{
				player.AudioVolume = value;
			}
		}

		void Awake()
		{
			identity = GetComponent<NetworkIdentity>();
			player = GetComponent<MediaPlayer>();
			player.Events.AddListener(OnVideoEvent);
			applyToMesh = GetComponent<ApplyToMesh>();
			WantedState = Video.Types.State.Stopped;
			this.loadingIndicator.SetActive(false);
		}

		void LateUpdate()
		{
			// Only the authority emits periodic updates, and only after PlayRoutine has finished,
			// since isPlaying is set at its end.
			if (identity.HasAuthority && Time.time > nextSendTime && WantedState == Video.Types.State.Playing && isPlaying)
			{
				nextSendTime = Time.time + StateUpdateInterval;
				StateUpdated?.Invoke(this);
			}
		}

		private void SetAspectRatio()
		{
			// Dimensions are normalised to 1920x1080 before the ratio is taken, so videoAspect is
			// 1 for a 16:9 video. For 1080x1080: width 0.5625, height 1, aspect about 1.78, scale
			// (1.78, 1), offset x 0.5 - 0.89 = -0.39.
			float videoWidth = player.Info.GetVideoWidth() / 1920f;
			float videoHeight = player.Info.GetVideoHeight() / 1080f;
			float videoAspect = videoHeight / videoWidth;
			Debug.Log($"VideoController: video dimensions: {videoWidth}x{videoHeight}");
			if (videoAspect >= 1f)
			{
				Vector2 scale = new Vector2(videoAspect, 1f);
				applyToMesh.Scale = scale;
				Vector2 offset = new Vector2(0.5f - 0.5f * videoAspect, 0f);
				applyToMesh.Offset = offset;
			}
			else
			{
				// Wider than 16:9, for example 3840x1080: width 2, height 1, aspect 0.5, scale (1,
				// 2), offset y -0.5 + 1 = 0.5.
				Vector2 scale = new Vector2(1f, 1f/videoAspect);
				applyToMesh.Scale = scale;
				Vector2 offset = new Vector2(0f, -0.5f + 0.5f / videoAspect);
				applyToMesh.Offset = offset;
			}
		}

		private void OnVideoEvent(MediaPlayer mp, MediaPlayerEvent.EventType et, ErrorCode errorCode)
		{
			// Events from any other player are ignored.
			if (!mp.Equals(player))
				return;
			switch (et)
			{
				case MediaPlayerEvent.EventType.MetaDataReady:
					Debug.Log("VideoController::OnVideoEvent: video metadata ready!");
					break;
				case MediaPlayerEvent.EventType.Ready:
					Debug.Log("VideoController::OnVideoEvent: video loaded and ready!");
					break;
				case MediaPlayerEvent.EventType.Started:
					Debug.Log("VideoController::OnVideoEvent: started playing!");
					// The aspect is applied both on start and on first frame, and skipped when the
					// image should be stretched to fit.
					if (!this.stretchToFitScreen)
						SetAspectRatio();
					break;
				case MediaPlayerEvent.EventType.FirstFrameReady:
					Debug.Log("VideoController::OnVideoEvent: first frame ready!");
					if (!this.stretchToFitScreen)
						SetAspectRatio();
					firstFrameReady = true;
					break;
				case MediaPlayerEvent.EventType.FinishedPlaying:
					Debug.Log("VideoController::OnVideoEvent: finished playing!");
					this.loadingIndicator.SetActive(false);
					break;
				case MediaPlayerEvent.EventType.Closing:
					Debug.Log("VideoController::OnVideoEvent: video closing!");
					break;
				case MediaPlayerEvent.EventType.Error:
					Debug.LogError("VideoController::OnVideoEvent: error loading video!");
					break;
				case MediaPlayerEvent.EventType.SubtitleChange:
					Debug.Log("VideoController::OnVideoEvent: subtitle changed!");
					break;
				case MediaPlayerEvent.EventType.Stalled:
					Debug.Log("VideoController::OnVideoEvent: video stalled!");
					videoStalled = true;
					this.loadingIndicator.SetActive(true);
					break;
				case MediaPlayerEvent.EventType.Unstalled:
					Debug.Log("VideoController::OnVideoEvent: video unstalled!");
					videoStalled = false;
					this.loadingIndicator.SetActive(false);
					break;
			}
		}

		private IEnumerator PlayRoutine()
		{
			preparing = true;

			player.Play();

			// Waits until the player has a control that reports playing, then seeks to WantedFrame
			// and waits for the seek to end before marking the player as playing.
			while (player.Control == null || !player.Control.IsPlaying())
				yield return null;

			player.Control.SeekToFrame((int)WantedFrame, 0f);
			while (player.Control.IsSeeking())
			{
				yield return null;
			}

			isPlaying = true;
			preparing = false;
		}

		private IEnumerator SetFrameRoutine(bool pauseAfterFrameSet)
		{
			frameBeingSet = true;
			player.Control.SeekToFrame((int)WantedFrame, 0f);
			// Waits until the player reports a frame within the drift tolerance of WantedFrame.
			while (Mathf.Abs(player.Control.GetCurrentTimeFrames(0f) - WantedFrame) > PlayPosErrorTolerance)
			{
				yield return null;
			}
			// When pausing afterwards, one more frame is yielded before Pause is called.
			if (pauseAfterFrameSet)
			{
				yield return null;
				player.Pause();
			}
			frameBeingSet = false;
			this.loadingIndicator.SetActive(false);
		}

		private void PlayVideoPlayer()
		{
			StartCoroutine(PlayRoutine());
		}

		private void PauseVideoPlayer()
		{
			// pausing is set and cleared within this call, so it is true only while player.Pause
			// runs.
			pausing = true;
			isPlaying = false;
			player.Pause();
			pausing = false;
		}

		private void StopVideoPlayer()
		{
			isPlaying = false;
			player.Stop();
		}

		public void GetAuthority()
		{
			identity.GetAuthority();
		}

		public void Play()
		{
			// Uses the player's current frame, path and looping rather than the wanted values, so
			// the new state records where playback actually is.
			if (WantedState == Video.Types.State.Stopped || WantedState == Video.Types.State.Paused)
				SetState(Video.Types.State.Playing, player.Control.GetCurrentTimeFrames(), player.MediaPath.Path, Volume, player.Control.IsLooping());
		}

		public void Pause()
		{
			if (WantedState == Video.Types.State.Playing)
				SetState(Video.Types.State.Paused, player.Control.GetCurrentTimeFrames(), player.MediaPath.Path, Volume, player.Control.IsLooping());
		}

		public void Stop()
		{
			if (WantedState != Video.Types.State.Stopped)
				SetState(Video.Types.State.Stopped, 0, player.MediaPath.Path, Volume, player.Control.IsLooping());
		}

		public void SetVolume(float volume)
		{
			// SetVolume and SetLoop keep the wanted state, frame and url and change a single
			// value.
			SetState(WantedState, WantedFrame, url, volume, player.Control.IsLooping());
		}

		public void SetLoop(bool loop)
		{
			SetState(WantedState, WantedFrame, url, Volume, loop);
		}

		public void SetState(Video.Types.State state, long frame, string url, float volume, bool loop, bool invokeUpdate = true)
		{
			// Returns early when all five values match, so repeating a state starts no coroutine
			// and raises no StateUpdated.
			if (WantedState == state && WantedFrame == frame && this.Url == url 
				&& Volume == volume && Loop == loop)
				return;
			// Stops every coroutine on this component, including PlayRoutine and SetFrameRoutine,
			// so only the newest state is pursued.
			StopAllCoroutines();
			StartCoroutine(SetStateRoutine(state, frame, url, volume, loop, invokeUpdate));
		}

		private IEnumerator SetStateRoutine(Video.Types.State state, long frame, string url, float volume, bool loop, bool invokeUpdate)
		{
			pausing = false;
			preparing = false;
			frameBeingSet = false;

			WantedFrame = frame;
			Loop = loop;
			// A new url closes the current media; for a state other than Stopped it reopens
			// without autoplay, plays, waits for playback and the first frame, then seeks, pausing
			// after the seek when Paused is wanted.
			if (url != Url)
			{
				WantedState = state;
				firstFrameReady = false;
				Url = url;
				if (state == Video.Types.State.Stopped)
				{
					StopVideoPlayer();
					player.CloseMedia();
				}
				else
				{
					player.CloseMedia();
					player.OpenMedia(MediaPathType.AbsolutePathOrURL, Url, false);
					PlayVideoPlayer();
					
					while (player.Control == null || !player.Control.IsPlaying() || !firstFrameReady || videoStalled)
						yield return null;
					

					// A Paused state on a new url is reached by playing until the first frame,
					// then pausing and waiting for the player to stop.
					if (WantedState == Video.Types.State.Paused)
					{
						PauseVideoPlayer();
						while (player.Control.IsPlaying())
							yield return null;
					}

					StartCoroutine(SetFrameRoutine(WantedState == Video.Types.State.Paused));
					while (frameBeingSet)
						yield return null;
				}
			}
			else if (state != WantedState)
			{
				WantedState = state;
				switch (WantedState)
				{
					case Video.Types.State.Stopped:
						StopVideoPlayer();
						player.CloseMedia();
						firstFrameReady = false;
						break;
					case Video.Types.State.Playing:
						// Playback restarts only if the player is idle and PlayRoutine is not
						// already running; media is reopened only after a Stopped state cleared
						// firstFrameReady.
						if (!player.Control.IsPlaying() && !preparing)
						{
							if (!firstFrameReady)
								player.OpenMedia(MediaPathType.AbsolutePathOrURL, Url, false);
							PlayVideoPlayer();
							while (player.Control == null || !player.Control.IsPlaying() || !firstFrameReady || videoStalled)
								yield return null;
						}
						break;
					case Video.Types.State.Paused:
						if (!pausing)
							PauseVideoPlayer();
						break;
					default:
						break;
				}
			}

			player.Control.SetLooping(loop);
			// Looping is applied on every path; if the player's frame is still beyond the
			// tolerance from WantedFrame and no seek is running, a seek starts, pausing afterwards
			// for Paused or Stopped.
			if (Mathf.Abs(WantedFrame - player.Control.GetCurrentTimeFrames()) > PlayPosErrorTolerance && !frameBeingSet)
			{
				StartCoroutine(SetFrameRoutine(WantedState == Video.Types.State.Paused || WantedState == Video.Types.State.Stopped));
			}

            // Volume is applied last, and StateUpdated is raised unless the caller turned it off.
            Volume = volume;

            if (invokeUpdate)
                StateUpdated?.Invoke(this);
        }

        /// <summary>
        /// Context menu entries, each routed to Play, Pause or Stop, which ignore the request when
        /// the wanted state already matches.
        /// </summary>
        public (string, Action)[] GetObjectContext()
        {
			return new (string, Action)[]
			{
				("Play", () => Play()),
				("Pause", () => Pause()),
				("Stop", () => Stop())
			};
        }
    }
}
