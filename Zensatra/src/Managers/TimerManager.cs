/*
 * Runs a stopwatch that counts up and a countdown that counts down, both advanced in Update from
 * Time.deltaTime while their state is Running. The static API and properties reach the single
 * instance and return zero or Stopped when it is absent. The state setters raise their event only
 * on a real change. The instance listens to its own countdown event, so a Finished countdown
 * starts repeating alarm audio and haptic pulses, and any other state cancels them.
 */
namespace Zensatra.Managers
{
    using System;
    using Audio.Events;
    using Avatars;
    using Protocol.Proto.Avatar;
    using Tools;
    using UnityEngine;

    // Client implementation of timer
    [AllowImplicitInstantiation]
    public class TimerManager : ZensatraManager<TimerManager>
    {
        #region Serialized
        // Played when the countdown reaches zero
        private string countdownAudioEvent = "Tools/Timetrack/Alarm/Notification";

        /// <summary>
        /// Seconds between haptic pulses while the countdown is Finished; 0.3 gives roughly three
        /// pulses per second.
        /// </summary>
        private float countdownHapticFeedbackInterval = 0.3f;

        /// <summary>
        /// Seconds between alarm sounds while Finished; the first one plays at once.
        /// </summary>
        private float countdownAudioInterval = 2f;
        #endregion

        #region Stopwatch
        public static event Action<TimerState> StopwatchStateChange;

        public static float Stopwatch => ZensatraManager<TimerManager>.Instance?.stopwatch ?? 0f;

        private float stopwatch;

        private TimerState stopwatchState;

        public static TimerState StopwatchState
        {
            get => ZensatraManager<TimerManager>.Instance?.stopwatchState ?? TimerState.Stopped;

            private set
            {
                // A missing instance counts as Stopped, and setting the current state again raises
                // no event.
                if ((int)(ZensatraManager<TimerManager>.Instance?.stopwatchState ?? TimerState.Stopped) != (int)value)
                {
                    ZensatraManager<TimerManager>.Instance.stopwatchState = value;
                    StopwatchStateChange?.Invoke(value);
                }
            }
        }

        private void Update()
        {
            if (stopwatchState == TimerState.Running)
            {
                stopwatch += Time.deltaTime;
            }

            if (countdownState == TimerState.Running)
            {
                countdown -= Time.deltaTime;
                // A frame can overshoot: with 0.01 s left and a 0.016 s frame, the value would go
                // below zero. It is pinned to 0 before Finished starts the alarm.
                if (countdown <= 0f)
                {
                    countdown = 0f;
                    CountdownState = TimerState.Finished;
                }
            }
        }

        private void ResetStopwatchInternal()
        {
            stopwatch = 0f;
            // Because the setter raises the event only on a change, the explicit invoke below lets
            // listeners hear every reset, even when the stopwatch was already Stopped.
            StopwatchState = TimerState.Stopped;

            // Trigger callback
            StopwatchStateChange?.Invoke(StopwatchState);
        }
        #endregion

        #region Countdown
        public static event Action<TimerState> CountdownStateChange;

        public static float Countdown => ZensatraManager<TimerManager>.Instance?.countdown ?? 0f;

        private float countdown;

        private TimerState countdownState;

        public static TimerState CountdownState
        {
            get => ZensatraManager<TimerManager>.Instance?.countdownState ?? TimerState.Stopped;

            private set
            {
                if ((int)(ZensatraManager<TimerManager>.Instance?.countdownState ?? TimerState.Stopped) != (int)value)
                {
                    ZensatraManager<TimerManager>.Instance.countdownState = value;
                    CountdownStateChange?.Invoke(value);
                }
            }
        }

        private void OnEnable()
        {
            // OnDisable removes this subscription, so the static event does not call a disabled
            // instance.
            CountdownStateChange += OnCountdownStateChange;
        }

        private void OnDisable()
        {
            CountdownStateChange -= OnCountdownStateChange;
        }

        private void OnCountdownStateChange(TimerState state)
        {
            if (state == TimerState.Finished)
            {
                // Both calls use zero delay, so the first sound and pulse come in the same frame
                // that Finished is set.
                InvokeRepeating(nameof(CountdownAudio), 0f, countdownAudioInterval);
                InvokeRepeating(nameof(HapticFeedback), 0f, countdownHapticFeedbackInterval);
            }
            else
            {
                // Any other state, including Running again, stops the alarm.
                CancelInvoke(nameof(CountdownAudio));
                CancelInvoke(nameof(HapticFeedback));
            }
        }

        private void ResetCountdownInternal()
        {
            countdown = 0f;
            CountdownState = TimerState.Stopped;

            // Trigger callback
            CountdownStateChange?.Invoke(CountdownState);
        }

        private void AddTimeToCountdownInternal(float seconds)
        {
            // Clamps at zero and leaves the state unchanged. With 3 s left, adding -5 gives 0, and
            // a Running countdown turns Finished on the next Update. A Finished countdown given
            // more time stays Finished and does not count down.
            countdown = Mathf.Max(Countdown + seconds, 0f);
        }
        #endregion

        #region Callbacks
        private void CountdownAudio()
        {
            AvatarBodyPart bodyPart = Avatars.TryGetLocalBodyPart(BodyPart.Head);
            // Plays from the local head when it exists, otherwise from this manager's own object.
            ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(countdownAudioEvent, bodyPart ? bodyPart.gameObject : gameObject);
        }

        private void HapticFeedback()
        {
            AvatarBodyPart leftBodyPart = Avatars.TryGetLocalBodyPart(BodyPart.LeftHand);
		    AvatarBodyPart rightBodyPart = Avatars.TryGetLocalBodyPart(BodyPart.RightHand);

		    // A pulse goes to each hand only when the local avatar has that body part.
		    if (leftBodyPart)
		    {
                VRTools.Instance?.LeftTool?.SendHapticImpulse(0, 50f, 0.3f);
		    }
            
		    if (rightBodyPart)
		    {
                VRTools.Instance?.RightTool?.SendHapticImpulse(0, 50f, 0.3f);
		    }
        }
        #endregion

        #region API
        public static void StartStopwatch()
        {
            StopwatchState = TimerState.Running;
        }

        public static void StopStopwatch()
        {
            StopwatchState = TimerState.Stopped;
        }

        public static void ResetStopwatch()
        {
            ZensatraManager<TimerManager>.Instance?.ResetStopwatchInternal();
        }

        public static void StartCountdown()
        {
            CountdownState = TimerState.Running;
        }

        public static void StopCountdown()
        {
            CountdownState = TimerState.Stopped;
        }

        public static void ResetCountdown()
        {
            ZensatraManager<TimerManager>.Instance?.ResetCountdownInternal();
        }

        public static void AddTimeToCountdown(float seconds)
        {
            ZensatraManager<TimerManager>.Instance?.AddTimeToCountdownInternal(seconds);
        }

        public enum TimerState
        {
            Stopped = 0,
            Running = 1,
            /// <summary>
            /// Only Update sets this, when a running countdown reaches zero; the stopwatch never
            /// uses it.
            /// </summary>
            Finished = 2
        }
        #endregion
    }
}
