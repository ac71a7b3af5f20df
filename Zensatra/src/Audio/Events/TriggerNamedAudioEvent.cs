/*
 * Fires one configured audio event through the AudioEventManager, at Target or this GameObject,
 * from whichever of Start, OnEnable and OnDisable are enabled by their flags, or when Trigger is
 * called directly.
 */
using Zensatra.Managers;
using UnityEngine;

namespace Zensatra.Audio.Events
{
    public class TriggerNamedAudioEvent : MonoBehaviour
    {
        public bool TriggerOnStart;
        public bool TriggerOnEnable;
        public bool TriggerOnDisable;
        public string AudioEvent = "";
        public GameObject Target;

        void Start()
        {
            if(TriggerOnStart)
            {
                Trigger();
            }
        }

        /// <summary>
        /// On first activation Unity runs OnEnable before Start, so with both flags set the event
        /// fires twice.
        /// </summary>
        void OnEnable()
        {
            if(TriggerOnEnable)
            {
                Trigger();
            }
        }

        void OnDisable()
        {
            if(TriggerOnDisable)
            {
                Trigger();
            }
        }

        public void Trigger()
        {
            ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(AudioEvent, Target != null ? Target : gameObject);
        }
    }
}
