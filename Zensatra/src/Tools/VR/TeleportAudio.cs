/*
 * Plays audio events at the teleport hit ball as teleporting switches on or off. Navigation's
 * TeleportActiveSet event drives it, and the subscription lasts only while the component is
 * enabled.
 */
using Zensatra.Audio.Events;
using Zensatra.Managers;
using UnityEngine;

namespace Zensatra.Tools.VR
{
    public class TeleportAudio : MonoBehaviour
    {
        public Navigation Navigation;
        public TeleportVisualization TeleportViz;
        public string AudioEventStartPointer;
        public string AudioEventStopPointer;

        private void Awake()
        {

        }

        private void OnEnable()
        {
            Navigation.TeleportActiveSet += OnTeleportActiveSet;
        }

        private void OnDisable()
        {
            Navigation.TeleportActiveSet -= OnTeleportActiveSet;
        }

        /// <summary>
        /// True triggers the start event and false the stop event, both positioned at
        /// TeleportViz.HitBall. The null-conditional skips the call when no AudioEventManager
        /// instance exists.
        /// </summary>
        private void OnTeleportActiveSet(bool active)
        {
            if (active)
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(AudioEventStartPointer, TeleportViz.HitBall);
            }
            else
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(AudioEventStopPointer, TeleportViz.HitBall);
            }
        }
    }
}
