/*
 * Plays a UI sound when a "Trigger audio" message arrives. It passes the payload's UIAudioMessage
 * string to the TriggerAudioEvent assigned in audioTrigger, and it listens only while the
 * component is enabled.
 */
using Zensatra.Audio.Events;
using UnityEngine;

namespace Zensatra.JalnoRel.Components {
    public class AudioTrigger : MonoBehaviour {
        public TriggerAudioEvent audioTrigger;

        private const string TriggerAudioTopic = "Trigger audio";

        private void OnEnable() {
            Messaging.AddListener(TriggerAudioTopic, TriggerAudio);
        }

        private void OnDisable() {
            Messaging.RemoveListener(TriggerAudioTopic, TriggerAudio);
        }

        private struct triggerAudioData {
            public string UIAudioMessage;
        }

        private void TriggerAudio(string message) {
            var messageData = JsonUtility.FromJson<triggerAudioData>(message);
            audioTrigger.Trigger(messageData.UIAudioMessage);
        }
    }
}
