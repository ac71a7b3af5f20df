/*
 * Tracks which speech-to-text instance and sink pairs are active, based on messages on one topic.
 * The microphone's speech recognition flag stays on while at least one pair is active.
 */
using Zensatra.Audio;
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.JalnoRel.Components
{
    public class SpeechToText : MonoBehaviour
    {
        [System.Serializable]
        public struct SpeechToTextMessage
        {
            public string instanceId;
            public string sinkId;
            public bool active;
        }

        /// <summary>
        /// Each entry is instanceId + "-" + sinkId. The Contains checks keep entries unique.
        /// </summary>
        private List<string> activeSpeedRecognitions = new List<string>();

        private const string SpeechToTextStateTopic = "Speech to text state";

        private void OnEnable()
        {
            Messaging.AddListener(SpeechToTextStateTopic, SetClientsideSpeechToTextState);
        }

        private void OnDisable()
        {
            Messaging.RemoveListener(SpeechToTextStateTopic, SetClientsideSpeechToTextState);
        }

        private void SetClientsideSpeechToTextState(string message)
        {
            SpeechToTextMessage msg = JsonUtility.FromJson<SpeechToTextMessage>(message);

            var speechToTextId = msg.instanceId + "-" + msg.sinkId;

            // Activating an entry already present, or deactivating one not present, leaves the
            // list unchanged. For example, with "a-1" and "b-2" active, deactivating "a-1" leaves
            // Count at 1, so recognition stays on.
            if (msg.active && !activeSpeedRecognitions.Contains(speechToTextId))
            {
                activeSpeedRecognitions.Add(speechToTextId);
            }
            else if (!msg.active && activeSpeedRecognitions.Contains(speechToTextId))
            {
                activeSpeedRecognitions.Remove(speechToTextId);
            }

            Zensatra.Audio.Microphone.IsSpeechRecognition = (activeSpeedRecognitions.Count > 0);

            Debug.Log("Speech recognition " + (Zensatra.Audio.Microphone.IsSpeechRecognition ? "active" : "inactive"));
        }
    }
}
