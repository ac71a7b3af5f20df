/*
 * Keeps a list of GameObjects active unless both the stopwatch and the countdown are stopped with
 * values at or below Mathf.Epsilon. While enabled, it listens to both TimerManager state-change
 * events and recomputes on each one.
 */
using System.Collections.Generic;
using Zensatra.Managers;
using UnityEngine;

namespace Zensatra.Utils
{
    public class TimerNotification : MonoBehaviour
    {
        [SerializeField, Tooltip("GameObjects activated when either stopwatch or countdown is running or stopped.")]
        List<GameObject> ActiveWhenRunning = new();

        void OnEnable()
        {
            TimerManager.StopwatchStateChange += OnStateChange;
            TimerManager.CountdownStateChange += OnStateChange;
            // Applies the current state right away; the argument is ignored because the handler
            // reads TimerManager directly.
            OnStateChange(TimerManager.TimerState.Stopped);
        }

        void OnDisable()
        {
            TimerManager.StopwatchStateChange -= OnStateChange;
            TimerManager.CountdownStateChange -= OnStateChange;
        }

        void OnStateChange(TimerManager.TimerState state)
        {
            bool stopped =
                TimerManager.StopwatchState == TimerManager.TimerState.Stopped && TimerManager.Stopwatch <= Mathf.Epsilon &&
                TimerManager.CountdownState == TimerManager.TimerState.Stopped && TimerManager.Countdown <= Mathf.Epsilon;

            ActiveWhenRunning.ForEach(g => g.SetActive(!stopped));
        }
    }
}
