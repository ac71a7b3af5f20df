/*
 * Forwards a named event, with no target, to the AudioEventManager singleton's live-event path
 * when an instance exists.
 */
using Zensatra.Managers;
using UnityEngine;

namespace Zensatra.Audio.Events {
    public class TriggerAudioLiveEvent : MonoBehaviour {
        public void Trigger(string audioEvent) {
            ZensatraManager<AudioEventManager>.Instance?.TriggerLiveEvents(audioEvent);
        }
    }
}
