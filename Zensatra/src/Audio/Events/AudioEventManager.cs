/*
 * Keeps audio event templates and, for each target GameObject, the instances cloned from them. It
 * also watches the listener's output for signs that audio focus was lost. AddEvents gives each
 * template a new GUID. TriggerAudio clones matching templates for a target once per ID, then
 * triggers every instance that target holds. Update samples the mixed output whenever its cooldown
 * timer has run out, and moves each target's instances to that target's position and rotation. A
 * change of active scene drops all target mappings, while the manager itself outlives scene loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensatra.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zensatra.Audio.Events
{
    public class AudioEventManager : ZensatraManager<AudioEventManager>
    {
        /// <summary>
        /// Registered templates, which are never triggered themselves and are only cloned per
        /// target in TriggerAudio.
        /// </summary>
        private List<IAudioEvents> eventTemplates = new List<IAudioEvents>();
        /// <summary>
        /// Cloned instances keyed by the GameObject they follow. Update skips an entry whose key
        /// has been destroyed, but the entry stays in the map until the next scene change.
        /// </summary>
        private Dictionary<GameObject, List<IAudioEvents>> liveEvents = new Dictionary<GameObject, List<IAudioEvents>>();
        
        
        private readonly float[] audioBuffer = new float[128];
        private readonly float[] prevAudioBuffer = new float[128];
        private float audioFocusTimer;
        private float audioFocusCooldown = 0.5f;
        /// <summary>
        /// If the peak absolute value of all 128 samples is below 1e-4, the output counts as
        /// silent.
        /// </summary>
        private float audioFocusThreshold = 1e-4f;
        private int numIdenticalFrames = 0;
        /// <summary>
        /// With a limit of 5, the sixth identical sample in a row triggers a reset.
        /// </summary>
        private int maxIdenticalFrames = 5;
        
        protected override void Awake()
        {
            base.Awake();
            
            // Because the manager persists across scene loads, the scene-change hook clears the
            // target mappings rather than the manager being rebuilt.
            DontDestroyOnLoad(gameObject);
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnActiveSceneChange;
        }
        
        private void OnDestroy()
        {
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= OnActiveSceneChange;
        }

        private void Update()
        {
            audioFocusTimer -= Time.deltaTime;
            // Sampling and the position sync below run only once the timer is at or below zero.
            // From then on they run every frame until a reset sets the timer back to 0.5 s.
            if (audioFocusTimer > 0) return;
            
            // The previous read is kept so that each of the 128 values can be compared with the
            // new read of channel 0.
            Array.Copy(audioBuffer, prevAudioBuffer, prevAudioBuffer.Length);
            AudioListener.GetOutputData(audioBuffer, 0);

            bool identical = true;
            float peak = 0;
            for (int i = 0; i < audioBuffer.Length; i++)
            {
                float current = audioBuffer[i];
                float prev = prevAudioBuffer[i];
                
                if (current != prev)
                {
                    identical = false;
                }
                
                peak = Mathf.Max(peak, Mathf.Abs(current));
            }

            if (identical)
            {
                numIdenticalFrames++;
            }
            else
            {
                numIdenticalFrames = 0;
            }
            
            // The identical-buffer check takes precedence over the low-signal check. The counter
            // is not cleared on a reset, so after a run of six, each further identical sample
            // triggers again.
            if(numIdenticalFrames > maxIdenticalFrames)
            {
                RestoreAudioFocus($"Detected {numIdenticalFrames} consecutive identical audio frames, audio focus may have been lost, resetting!");
            }
            else if (peak < audioFocusThreshold)
            {
                RestoreAudioFocus("Audio signal is lower than threshold, audio focus may have been lost, resetting!");
            }

            //position update
            foreach(var kvp in liveEvents)
            {
                if(kvp.Key == null || kvp.Value == null) continue;
                
                Vector3 position = kvp.Key.transform.position;
                Quaternion rotation = kvp.Key.transform.rotation;
                var events = kvp.Value;
                for(int i = 0; i < events.Count; i++)
                {
                    events[i]?.SetPositionAndRotation(position, rotation);
                }
            }
        }

        private void RestoreAudioFocus(string reason)
        {
            // This only rearms the cooldown, which pauses sampling and position sync for 0.5 s.
            audioFocusTimer = audioFocusCooldown;
        }
        
        private void OnActiveSceneChange(Scene arg0, Scene arg1)
        {
            liveEvents.Clear();
        }

        public void TriggerLiveEvents(string eventName)
        {
            foreach(var kvp in liveEvents)
            {
                // Triggers every clone on every target, whichever target it follows.
                kvp.Value.ForEach(e => e.Trigger(eventName));
            }
        }
        
        public void TriggerAudio(string eventName, GameObject target)
        {
            if(target == null) return;
            if(string.IsNullOrEmpty(eventName)) return;
            
            List<IAudioEvents> events = null;
            if(!liveEvents.ContainsKey(target))
            {
                events = new List<IAudioEvents>();
                liveEvents.Add(target, events);
            }
            else
            {
                events = liveEvents[target];
            }
            
            // Clones each template that handles this event and has no instance with its ID on this
            // target yet. For example, if templates A and B both handle an event, the first call
            // creates two clones and later calls create none.
            foreach(var t in eventTemplates.Where(t => t.ContainsEvent(eventName) && !events.Any(e => e.GetId().Equals(t.GetId()))))
            {
                var instance = Instantiate(t.GetGameObject()).GetComponent<IAudioEvents>();
                // Copying the template's ID onto the clone is what lets the check above find the
                // existing clone.
                instance.SetId(t.GetId());
                liveEvents[target].Add(instance);
            }
            
            // Every instance on the target is triggered, not only the new ones, so each
            // implementation decides whether the event name applies to it.
            foreach(var evt in liveEvents[target])
            {
                evt.Trigger(eventName);
            }
        }

        public void AddEvents(IList<IAudioEvents> events)
        {
            foreach(var evt in events)
            {
                // Each call assigns a fresh ID. Adding the same template again gives it a new ID,
                // so targets that already hold a clone get a second one on the next matching
                // trigger.
                evt.SetId(Guid.NewGuid().ToString());
                eventTemplates.Add(evt);
            }
        }

        /// <summary>
        /// Removes templates only, so clones already on targets stay and are still triggered and
        /// positioned.
        /// </summary>
        public void RemoteEvents(IList<IAudioEvents> events)
        {
            foreach(var evt in events)
            {
                eventTemplates.Remove(evt);
            }
        }

    }
}
