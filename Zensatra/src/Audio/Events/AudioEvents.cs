/*
 * Plays, stops and fades the AudioSource on the same object in response to named events. Trigger
 * finds every configured AudioEvent with that name and runs each one's action in list order.
 * Playback goes through a DearVRSource when one is present, and clips come from an AudioClipList.
 * Fades are per-frame coroutines that share flag fields with Stop. When the list holds a FadeOut,
 * a Stop after Play waits for the fade-out to finish before it stops the sound and restores the
 * volume. Enable and Disable events gate the play actions, and PlayInterval uses a timer coroutine
 * to drop repeats.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using DearVR;

namespace Zensatra.Audio.Events
{
    [RequireComponent(typeof(AudioSource))]
    public class AudioEvents : MonoBehaviour, IAudioEvents
    {
        /// <summary>
        /// Cached in Awake; the public Trigger does nothing while this is still null.
        /// </summary>
        private AudioSource audioSource;

        private Coroutine followCoroutine = null;
        private Coroutine fadeInCoroutine = null;
        /// <summary>
        /// Handle of the running fade-out. StartFadeIn treats a fade-out as interruptible only
        /// while this is non-null, and StartFadeOut clears it when it finishes.
        /// </summary>
        private Coroutine fadeOutCoroutine = null;
        /// <summary>
        /// Handle of the latest WaitFadeOut started by Stop, kept so that a fade-in can cancel the
        /// delayed stop.
        /// </summary>
        private Coroutine waitFadeOutCoroutine = null;

        private string id;

        private float fadeDuration = 0;
        private AnimationCurve fadeInCurve;
        private AnimationCurve fadeOutCurve;
        /// <summary>
        /// Inspector volume captured in Awake; fade-ins rise toward it and Stop restores it.
        /// </summary>
        private float defaultVolume;

        private bool fadeInOn;
        /// <summary>
        /// Set by Play when the list holds a FadeOut. Cleared when a fade-out completes or a
        /// zero-length FadeOut runs. While it is set, Stop defers instead of stopping.
        /// </summary>
        private bool fadeOutOn;
        private bool haveFadeOut;
        private bool fadeOutStopped;

        /// <summary>
        /// True while WaitInterval is counting, which makes PlayInterval ignore triggers.
        /// </summary>
        private bool intervalOn = false;

        [SerializeField]
        private bool active = true;
        [SubjectNerd.Utilities.Reorderable]
        public List<AudioEvent> events = new List<AudioEvent>();


        private void Awake()
        {
            audioSource = GetComponent<AudioSource>();
            defaultVolume = audioSource.volume;
            fadeInCoroutine = null;
            fadeOutCoroutine = null;
            haveFadeOut = false;
            fadeOutStopped = false;
            fadeOutOn = false;
            fadeInOn = false;
            intervalOn = false;
            // Scanned only once here, so entries added to the list later do not change
            // haveFadeOut.
            foreach (AudioEvent e in events)
            {
                if (e.Type == AudioEventType.FadeOut)
                {
                    haveFadeOut = true;
                }
            }
        }

        private IEnumerator StartFadeIn(AudioSource audioSource, float duration)
        {
            float currentTime = 0;
            float startVolume;
            // The fade resumes from the current volume only when it interrupts an unfinished
            // fade-out; otherwise it starts from silence.
            if (fadeOutCoroutine != null)
            {
                if (fadeOutOn)
                {
                    StopCoroutine(fadeOutCoroutine);
                    if (waitFadeOutCoroutine != null)
                    {
                        StopCoroutine(waitFadeOutCoroutine);
                    }
                    startVolume = audioSource.volume;
                    // The pending wait is cancelled, so the sound keeps playing after the fade-in
                    // takes over, and a later Stop again waits for a fade-out as after Play.
                    fadeOutStopped = false;
                    fadeOutCoroutine = null;
                }
                else
                {
                    startVolume = 0;
                }
            }
            else
            {
                startVolume = 0;
            }

            // Example: start 0.2, default 1.0 and a curve value of 0.5 give 0.2 + 0.8 * 0.5 = 0.6.
            // currentTime can pass duration on the last frame, so the final volume is what the
            // curve gives at or just past 1.
            while (currentTime < duration)
            {
                currentTime += Time.deltaTime;
                audioSource.volume = startVolume + (defaultVolume - startVolume) * fadeInCurve.Evaluate(currentTime / duration);
                yield return null; // wait until next frame rendering
            }
        }

        private IEnumerator StartFadeOut(AudioSource audioSource, float duration)
        {

            float currentTime = 0;
            float targetVolume = 0;
            fadeOutStopped = false;

            // A running fade-in would keep writing the volume, so it is halted before the start
            // volume is sampled.
            if (fadeInCoroutine != null)
            {
                StopCoroutine(fadeInCoroutine);
            }

            float startVolume = audioSource.volume;


            while (currentTime < duration)
            {
                currentTime += Time.deltaTime;
                // The curve scales the starting volume: from 0.8, a curve value of 0.25 gives 0.2,
                // so a curve going from 1 down to 0 fades to silence. The volume stays where the
                // curve ends until Stop restores defaultVolume.
                audioSource.volume = targetVolume + (startVolume - targetVolume) * fadeOutCurve.Evaluate(currentTime / duration);
                yield return null; // wait until next frame rendering
            }
            // Clearing fadeOutOn here lets any WaitFadeOut waiting on this fade go on to stop the
            // source.
            fadeOutOn = false;
            fadeOutCoroutine = null;
        }

        /// <summary>
        /// Polls once per frame until the fade-out clears fadeOutOn, then calls Stop again, which
        /// now takes the immediate path. If it sees fadeOutStopped set, it ends without stopping.
        /// </summary>
        private IEnumerator WaitFadeOut()
        {
            while (fadeOutOn)
            {
                if (!fadeOutStopped)
                {
                    yield return null;
                }
                else
                {
                    yield break;
                }
            }
            Stop(audioSource);
        }

        /// <summary>
        /// Example: with a 2 second interval, PlayInterval triggers at 0.5 s and 1.5 s are ignored,
        /// and one at 2.1 s plays.
        /// </summary>
        private IEnumerator WaitInterval(float duration)
        {
            float currenttime = 0;
            intervalOn = true;
            while (currenttime < duration)
            {
                currenttime += Time.deltaTime;
                yield return null;
            }
            intervalOn = false;
            yield return null;
        }

        /// <summary>
        /// Determines whether this instance has eventName the specified eventName.
        /// </summary>
        /// <returns><c>true</c> if this instance has eventName the specified eventName; otherwise, <c>false</c>.</returns>
        /// <param name="eventName">Event name.</param>
        public bool ContainsEvent(string eventName)
        {
            // Exact, case-sensitive match on Name.
            return events.Any(e => e.Name.Equals(eventName));
        }

        /// <summary>
        /// Trigger events associated with the passed name.
        /// </summary>
        /// <param name="eventName">Event name.</param>
        public void Trigger(string eventName)
        {
            if (audioSource == null)
            {
                return;
            }
            // A name with no matching entries does nothing.
            foreach (AudioEvent e in events.Where(e => e.Name.Equals(eventName)))
            {
                Trigger(e.Type, e.FadeDuration, e.IntervalDuration, e.FadeCurve, audioSource);
            }
        }

        /// <summary>
        /// Trigger specified AudioEventType
        /// </summary>
        /// <param name="type">Type.</param>
        private void Trigger(AudioEventType type, float fadeDuration, float intervalDuration, AnimationCurve fadeCurve, AudioSource audioSource)
        {
            // Enable and Disable only flip the active flag; a sound that is already playing keeps
            // playing.
            switch (type)
            {
                case AudioEventType.Play:
                    Play(audioSource);
                    break;

                case AudioEventType.PlayOneShot:
                    PlayOneShot(audioSource);
                    break;

                case AudioEventType.PlayInterval:
                    PlayInterval(audioSource, intervalDuration);
                    break;

                case AudioEventType.Stop:
                    Stop(audioSource);
                    break;

                case AudioEventType.FadeIn:
                    FadeIn(audioSource, fadeCurve, fadeDuration);
                    break;

                case AudioEventType.FadeOut:
                    FadeOut(audioSource, fadeCurve, fadeDuration);
                    break;

                case AudioEventType.Enable:
                    active = true;
                    break;

                case AudioEventType.Disable:
                    active = false;
                    break;

                default:
                    Debug.LogError(string.Format("Unknown AudioEventType {0}", type));
                    break;
            }
        }

        /// <summary>
        /// Play this instance.
        /// </summary>
        private void Play(AudioSource audioSource)
        {
            if (!active) { return; } // don't play if disabled

            // An AudioClipList, if present, supplies a clip on each Play; without one, the clip
            // already on the source is used.
            AudioClipList clipList = audioSource.GetComponent<AudioClipList>();

            if (clipList != null)
            {
                audioSource.clip = clipList.GetClip();
            }
            audioSource.enabled = true;

            DearVRSource dearVRSource = audioSource.GetComponent<DearVRSource>();
            if (dearVRSource)
            {
                dearVRSource.DearVRPlay();
            }
            else
            {
                audioSource.Play();
            }
            // Marking a fade-out as expected makes a later Stop wait for it.
            if (haveFadeOut)
            {
                fadeOutOn = true;
            }
        }

        /// <summary>
        /// Play one shot.
        /// </summary>
        private void PlayOneShot(AudioSource audioSource)
        {
            if (!active) { return; } // don't play if disabled

            // Unlike Play, this never falls back to audioSource.clip. Without an AudioClipList
            // that returns a clip, nothing plays.
            AudioClipList clipList = audioSource.GetComponent<AudioClipList>();
            AudioClip clip = null;

            if (clipList != null)
            {
                clip = clipList.GetClip();
            }
            if (clip == null)
            {
                Debug.LogWarning("No AudioClip present!");
                return;
            }
            audioSource.enabled = true;
            DearVRSource dearVRSource = audioSource.GetComponent<DearVRSource>();
            if (dearVRSource)
            {
                dearVRSource.DearVRPlayOneShot(clip);
            }
            else
            {
                audioSource.PlayOneShot(clip);
            }
        }

        /// <summary>
        /// Play one shot and wait passed interval.
        /// </summary>
        private void PlayInterval(AudioSource audioSource, float intervalDuration)
        {
            if (intervalOn || !active) return;
            // A zero or negative interval plays on every trigger with no lockout.
            if (intervalDuration > 0)
            {
                PlayOneShot(audioSource);
                StartCoroutine(WaitInterval(intervalDuration));
            }
            else
            {
                PlayOneShot(audioSource);
            }
        }

        /// <summary>
        /// Stop this instance.
        /// Wait for the fade out if fading is currently in progress.
        /// </summary>
        private void Stop(AudioSource audioSource)
        {
            // Each call made while fadeOutOn is set starts another WaitFadeOut, and only the
            // newest handle is kept.
            if (fadeOutOn == true)
            {
                waitFadeOutCoroutine = StartCoroutine(WaitFadeOut());
            }
            else
            {
                // Skipped only while fadeOutStopped is set; a fade-in that takes over clears it.
                if (!fadeOutStopped)
                {
                    audioSource.Stop();
                    audioSource.GetComponent<DearVRSource>()?.DearVRStop();
                    audioSource.volume = defaultVolume;
                }
            }
        }

        /// <summary>
        /// Fades the in.
        /// </summary>
        /// <param name="fadeDuration">Duration.</param>
        private void FadeIn(AudioSource audioSource, AnimationCurve fadeCurve, float fadeDuration)
        {
            // A duration of zero or less does nothing and leaves the volume as it is.
            if (fadeDuration > 0)
            {
                // The coroutine reads this field every frame, so a new FadeIn also changes the
                // curve of any fade-in still running.
                fadeInCurve = fadeCurve;
                fadeInCoroutine = StartCoroutine(StartFadeIn(audioSource, fadeDuration));
            }
        }

        /// <summary>
        /// Fades the out.
        /// </summary>
        /// <param name="fadeDuration">Duration.</param>
        private void FadeOut(AudioSource audioSource, AnimationCurve fadeCurve, float fadeDuration)
        {
            if (fadeDuration > 0)
            {
                fadeOutCurve = fadeCurve;
                fadeOutCoroutine = StartCoroutine(StartFadeOut(audioSource, fadeDuration));
            }
            else
            {
                // A zero or negative duration stops at once. Clearing fadeOutOn first keeps Stop
                // from waiting for a fade that will never run.
                fadeOutOn = false;
                Stop(audioSource);
            }
        }

        #region IEntity
        public void SetId(string id)
        {
            this.id = id;
        }
        public string GetId()
        {
            return id;
        }
        public GameObject GetGameObject()
        {
            return gameObject;
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            transform.SetPositionAndRotation(position, rotation);
        }
        #endregion
    }
}
