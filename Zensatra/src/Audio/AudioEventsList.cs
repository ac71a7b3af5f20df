/*
 * While enabled, registers every IAudioEvents component on this object and its children with the
 * AudioEventManager, and removes them on disable; both steps are skipped when no manager instance
 * exists.
 */
using UnityEngine;
using System.Collections.Generic;
using Zensatra.Audio.Events;
using Zensatra.Managers;
using SubjectNerd.Utilities;


namespace Zensatra.Audio
{
    public class AudioEventsList : MonoBehaviour
    {
        public string Category;
        [Reorderable]
        public List<string> AudioEvents;

        private void OnEnable()
        {
            ZensatraManager<AudioEventManager>.Instance?.AddEvents(GetComponentsInChildren<IAudioEvents>());
        }

        private void OnDisable()
        {
            ZensatraManager<AudioEventManager>.Instance?.RemoteEvents(GetComponentsInChildren<IAudioEvents>());
        }

    }
}
