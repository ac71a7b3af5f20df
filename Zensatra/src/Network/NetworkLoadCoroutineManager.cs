using Zensatra.Utils;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Zensatra.Managers;

namespace Zensatra.Network
{

    /// <summary>
    /// Schedules coroutines to run in a round-robin fashion while taking care to not use too much
    /// execution time per frame. This coordinates and balances asynchronous loading jobs that are
    /// executed in parallel.
    /// </summary>
    [AllowImplicitInstantiation]
    public class NetworkLoadCoroutineManager : ZensatraManager< NetworkLoadCoroutineManager > {

        /// <summary>
        /// Per-frame time budget in milliseconds that queued coroutines may use before yielding.
        /// </summary>
        private static double utilization = 0;
        private static float initUtilization = 0.05f;
        private static float maxUtilization = 2.00f;
        private static float midUtilization = 0.20f;
        private static float minUtilization = 0.01f;

        private static List< IEnumerator > coroutines = new List< IEnumerator >();

        private static Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// Maps frame time in seconds to a target budget: fast frames (10 ms) allow 2 ms, 30 fps
        /// allows 0.2 ms, and 10 fps only 0.01 ms.
        /// </summary>
        private static AnimationCurve utilizationCurve = new AnimationCurve(
            new Keyframe(0.01f, maxUtilization),
            new Keyframe(0.0333f, midUtilization),
            new Keyframe(0.1f, minUtilization)
        );
        private static Coroutine executionCoroutine;

        /// <summary>
        /// Start (will register if not currently being ran) a coroutine's control loop.
        /// </summary>
        public static void StartLoadCoroutine(IEnumerator coroutine) {
            // set starting utilization value, if not set
            // this will gradually increase per invokation
            // and leave initial invokations higher in value
            // and thus less concurrent due exhausting the
            // processing utilization time, until other en-
            // tries have finished processing
            // in the end this has the effect of "throwing"
            // initial coroutines out to the workers in more
            // of spread-out intervals, letting them build
            // up and work in concurrently, instead of
            // launching all of them in one go
            utilization = initUtilization;

            coroutines.Add(coroutine);

            if (executionCoroutine == null) {
                // Only one handler loop runs; later calls just add to the shared list.
                executionCoroutine = instance.StartCoroutine(CoroutineHandlerEnumerator());
            }
        }

        /// <summary>
        /// Controls and executes the queued coroutines.
        /// </summary>
        private static IEnumerator CoroutineHandlerEnumerator() {
            do {

                // ramp utilization up/down to avoid too much
                // concurrency and cpu overcommitment at the
                // beginning of coroutine invokation
                float deltaTime = Time.deltaTime;
                double nextUtilization = utilizationCurve.Evaluate(deltaTime);
                float multiplyer = 0;
                if (utilization < nextUtilization) {
                    // The budget rises slowly (0.005 per second) and falls ten times faster, so
                    // load backs off quickly when frames slow down.
                    multiplyer = 0.005f * deltaTime;
                }
                else {
                    multiplyer = -0.05f * deltaTime;
                }
                utilization += multiplyer;
                // The budget stays between 0.01 and 2 ms whatever the curve gives.
                utilization = Mathf.Clamp((float) utilization, minUtilization, maxUtilization);

                for (int i = 0; i < coroutines.Count; i++) {
                    IEnumerator coroutine = coroutines[i];

                    // The stopwatch is not reset per coroutine, so time builds up across several
                    // of them until the budget is used.
                    stopwatch.Start();
                    bool stepResult = false;
                    try {
                        stepResult = coroutine.MoveNext();
                    }
                    catch (System.Exception e) {
                        UnityEngine.Debug.LogError("NetworkLoadCoroutineManager::CoroutineHandlerEnumerator: Exception running coroutine!");
                        UnityEngine.Debug.LogException(e);
                    }
                    stopwatch.Stop();

                    // coroutine finished?
                    if (!stepResult) {
                        coroutines.Remove(coroutine);
                        // Stepping the index back keeps the loop from skipping the element that
                        // moved into the removed slot.
                        i--;
                    }

                    // when maxium utilization time per frame is met, wait until next
                    // thus up-to X ms of this coroutines run-time per frame
                    // use <double> for less rounding errors
                    if (stopwatch.Elapsed.TotalMilliseconds > utilization) {
                        stopwatch.Reset();
                        yield return null;
                    }
                }
            }
            while (coroutines.Count > 0);
            // Cleared on exit so the next StartLoadCoroutine starts a fresh loop.
            executionCoroutine = null;
        }

    }

}
