/*
 * Reports microphone state over messages. A toggle message flips the mute flag, and each mute
 * change from Audio.Microphone is sent as an active flag together with the on or off sound. Update
 * sends the amplitude on an interval while unmuted, and an init data request sends the amplitude
 * and the mute state at once.
 */
using Zensatra.Audio;
using Zensatra.Audio.Events;
using Zensatra.Managers;
using Zensatra.Systems.Avatar;
using UnityEngine;

namespace Zensatra.JalnoRel.Components
{
    public class Microphone : MonoBehaviour
    {
        private const string ToggleMuteTopic = "Toggle microphone";
        private const string MuteTopic = "Microphone status changed";
        private const string UpdateTopic = "Microphone activity";
        
        private const string MicOnAudioTriggerMessage = "Tools/Microphone/Toggle/On/Press";
        private const string MicOffAudioTriggerMessage = "Tools/Microphone/Toggle/Off/Press";
        
        [SerializeField, Tooltip("How often (in seconds) the current microphone activity level is sent to JalnoRel. 0 = disable ")]
        private float updateInterval = 0.3f;

        private float lastUpdate;

        private void OnEnable()
        {
            Messaging.InitDataRequest += OnInitDataRequest;
            
            Messaging.AddListener(ToggleMuteTopic, ToggleMute);
            Audio.Microphone.Muted += OnMicrophoneMuted;
        }

        private void OnDisable()
        {
            Messaging.InitDataRequest -= OnInitDataRequest;
            
            Messaging.RemoveListener(ToggleMuteTopic, ToggleMute);
            Audio.Microphone.Muted -= OnMicrophoneMuted;
        }

        private void Update()
        {
            // In VR mode, sends stop while neither the tablet nor the hand UI is visible; outside
            // VR mode, visibility is not checked.
            if (AvatarGestureSystem.LocalIsVRMode && !UI.Tablet.Visible && !UI.Hand.IsVisible)
            {
                return;
            }
            
            // With the default 0.3 s and lastUpdate at 10.0, the next send happens on the first
            // frame after Time.time passes 10.3. An interval of 0 or less disables sending, and
            // nothing is sent while muted.
            if (updateInterval > 0 && lastUpdate + updateInterval < Time.time && !Audio.Microphone.IsMuted)
            {
                SendUpdate();
                lastUpdate = Time.time;
            }
        }

        private void OnInitDataRequest()
        {
            SendUpdate();
            OnMicrophoneMuted(Audio.Microphone.IsMuted);
        }

        /// <summary>
        /// Only sets the flag; the status message and the sound come from the Muted handler.
        /// </summary>
        private void ToggleMute(string message)
        {
            Audio.Microphone.IsMuted = !Audio.Microphone.IsMuted;
        }

        private static void SendUpdate()
        {
            // Amplitude is cast to int, which truncates, so 12.7 is sent as 12.
            Messaging.Send(UpdateTopic, (int)Audio.Microphone.Amplitude);
        }

        private static void OnMicrophoneMuted(bool mute)
        {
            // Sends true while the microphone is live, the inverse of mute.
            Messaging.Send(MuteTopic, !mute);
            
            AudioEventManager.Instance.TriggerLiveEvents(!mute ? MicOnAudioTriggerMessage : MicOffAudioTriggerMessage);
        }
    }
}
