/*
 * Forwards a named audio event to the AudioEventManager singleton, aimed at Target or, when Target
 * is unset, at this GameObject. Nothing happens while no manager instance exists.
 */
using UnityEngine;
using Zensatra.Managers;

namespace Zensatra.Audio.Events
{
    public class TriggerAudioEvent : MonoBehaviour
    {
        public GameObject Target;

        public void Trigger(string audioEvent)
        {
            ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(audioEvent, Target != null ? Target : gameObject);
        }

        public void Trigger(string audioEvent, GameObject target)
        {
            // The target is kept, so later single-argument calls also use it.
            Target = target;
            Trigger(audioEvent);
        }
    }
}
