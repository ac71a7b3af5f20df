/*
 * Plays named audio events for press, release and hover on this object through the
 * AudioEventManager. Each method takes a Manipulator, which it does not use, matching a
 * UnityEvent<Manipulator> such as VRSlider's ButtonEvent.
 */
using Zensatra.Audio.Events;
using Zensatra.Managers;
using Zensatra.Tools;
using UnityEngine;

namespace Zensatra.UI
{
    /// <summary>
    /// Calls TriggerAudio for the UI element. Each interactable needs one of these, but interactables can share audio
    /// event names.
    /// </summary>
    public class MenuUIAudioTrigger : MonoBehaviour
    {
        public string SoundPressEvent;
        public string SoundReleaseEvent;
        public string SoundHoverEvent;

        public void TriggerSoundPress(Manipulator m)
        {
            // An empty event name skips the sound, and the null-conditional skips it when no
            // manager instance exists.
            if (!string.IsNullOrEmpty(SoundPressEvent))
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(SoundPressEvent, gameObject);
        }

        public void TriggerSoundRelease(Manipulator m)
        {
            if (!string.IsNullOrEmpty(SoundReleaseEvent))
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(SoundReleaseEvent, gameObject);
        }

        public void TriggerSoundHover(Manipulator m)
        {
            if (!string.IsNullOrEmpty(SoundHoverEvent))
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(SoundHoverEvent, gameObject);
        }
    }
}
