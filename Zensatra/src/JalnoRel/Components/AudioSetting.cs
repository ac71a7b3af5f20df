/*
 * Bridges topic-based Messaging requests to the microphone, the user volume mixer and the
 * microphone DSP controls. OnEnable registers one handler per request topic and subscribes to
 * microphone device changes, and OnDisable removes the same set, so the handlers run only while
 * the component is enabled. Request handlers parse a JSON string with JsonUtility into a small
 * struct and forward the values to Zensatra.Audio.Microphone or UserVolumeMixerManager. Query
 * handlers answer by sending their own topics, such as the device list or one message per volume
 * channel. Awake stores the instance in a static field so the static entry points can reach
 * instance methods.
 */
using System;
using Zensatra.Audio;
using Zensatra.Managers;
using UnityEngine;
using Microphone = Zensatra.Audio.Microphone;

namespace Zensatra.JalnoRel.Components {
    public class AudioSetting : MonoBehaviour {
        /// <summary>
        /// Set by Awake, so the most recently awakened component wins. The static SetVoiceComm and
        /// SetDspToggles do nothing while it is null or destroyed, because Unity's bool conversion
        /// treats a destroyed object as false.
        /// </summary>
        private static AudioSetting instance;

        private const string GetMicrophonesTopic = "Get Microphone devices";
        private const string ChangeMicrophoneTopic = "Change Microphone Device";

        private const string GetAllVolumesTopic = "Get all volumes";
        private const string ChangeVolumeLevelTopic = "Change volume level";

        private const string SetVoiceCommTopic = "Set voice comm";

        /// <summary>
        /// Outgoing topics sent by GetAllVolumes, each carrying one channel's slider value.
        /// </summary>
        private const string MasterVolumeChangeTopic = "Master volume changed";
        private const string EnvironmentVolumeChangeTopic = "Environment volume changed";
        private const string ToolVolumeChangeTopic = "Tool volume changed";

        private const string VoiceCommunicationOnlyTopic = "Voice Comunication only";

        private const string SetDspTogglesTopic = "Set DSP toggles";
        private const string SetDspSettingsTopic = "Set DSP settings";

        /// <summary>
        /// Outgoing reply topic for GetMicrophones, carrying a MicrophoneList.
        /// </summary>
        private const string AvailableMicrophoneDevicesTopic = "Available microphone devices";

        /// <summary>
        /// Reply payload: the device names from UnityEngine.Microphone.devices plus the device that
        /// Zensatra's Microphone is currently using.
        /// </summary>
        [Serializable]
        private struct MicrophoneList {
            public string[] availableDevices;
            public string currentAudioDevice;
        }

        /// <summary>
        /// Parsed from ChangeVolumeLevel messages. For example, {"name":"ToolVolume","level":0.5}
        /// sets the UITools channel to 0.5.
        /// </summary>
        [Serializable]
        private struct VolumeLevel {
            public string name;
            public float level;
        }

        /// <summary>
        /// JsonUtility maps JSON keys to these fields by name, so a key left out of the message
        /// leaves its flag false.
        /// </summary>
        [Serializable]
        private struct DspToggles {
            public bool normalization;
            public bool noiseGate;
            public bool echoCancellation;
        }

        /// <summary>
        /// SetDspSettings passes the values to SetDspParameters by position. The order of the
        /// arguments in that call must match the parameter order, not the order of the fields here.
        /// </summary>
        private struct DspSettings {
            public float lowerThreshold;
            public float upperThreshold;
            public int holdTime;
            public int attack;
            public int release;
            public float energyThreshold;
            public float gainOneThreshold;
            public float gainTwoThreshold;
            public float muMax;
            public float muAfterSilence;
            public float thresholdBackground;
            public float thresholdForeground;
            public float thresholdBackgroundDetectionOff;
            public float thresholdForegroundDetectionOff;
            public float thresholdSilence;
            public int resetSpeed;
            public int adaptationTimeAfterSilence;
        }

        private void Awake() {
            instance = this;
        }

        /// <summary>
        /// Each AddListener has a matching RemoveListener in OnDisable with the same delegate, so
        /// adding a topic means changing both methods.
        /// </summary>
        private void OnEnable() {
            Messaging.AddListener(GetMicrophonesTopic, GetMicrophones);
            Messaging.AddListener(ChangeMicrophoneTopic, ChangeMicrophone);

            Messaging.AddListener(GetAllVolumesTopic, GetAllVolumes);
            Messaging.AddListener(ChangeVolumeLevelTopic, ChangeVolumeLevel);

            Messaging.AddListener(SetVoiceCommTopic, SetVoiceComm);

            Messaging.AddListener(SetDspTogglesTopic, SetDspToggles);
            Messaging.AddListener(SetDspSettingsTopic, SetDspSettings);

            // A device change re-sends the device list, so listeners learn the new current device
            // without asking.
            Zensatra.Audio.Microphone.DeviceChange += OnMicrophoneChanged;
        }

        private void OnDisable() {
            Messaging.RemoveListener(GetMicrophonesTopic, GetMicrophones);
            Messaging.RemoveListener(ChangeMicrophoneTopic, ChangeMicrophone);

            Messaging.RemoveListener(GetAllVolumesTopic, GetAllVolumes);
            Messaging.RemoveListener(ChangeVolumeLevelTopic, ChangeVolumeLevel);

            Messaging.RemoveListener(SetVoiceCommTopic, SetVoiceComm);

            Messaging.RemoveListener(SetDspTogglesTopic, SetDspToggles);
            Messaging.RemoveListener(SetDspSettingsTopic, SetDspSettings);

            Zensatra.Audio.Microphone.DeviceChange -= OnMicrophoneChanged;
        }

        /// <summary>
        /// The new device name is not read. GetMicrophones reads the current device itself.
        /// </summary>
        private void OnMicrophoneChanged(string newDevice) {
            GetMicrophones(null);
        }

        /// <summary>
        /// Does not read message, which lets OnMicrophoneChanged call it with null.
        /// </summary>
        private void GetMicrophones(string message) {
            Messaging.Send(new Message<MicrophoneList> {
                topic = AvailableMicrophoneDevicesTopic,
                args = new MicrophoneList {
                    availableDevices = UnityEngine.Microphone.devices,
                    currentAudioDevice = Zensatra.Audio.Microphone.CurrentDevice
                }
            });
        }

        /// <summary>
        /// An empty or missing value leaves the input device unchanged.
        /// </summary>
        private void ChangeMicrophone(string message) {
            var data = JsonUtility.FromJson<StringMessage>(message);

            if (string.IsNullOrEmpty(data.value)) {
                return;
            }

            Zensatra.Audio.Microphone.SetInputDevice(data.value);
        }

        /// <summary>
        /// Sends three separate messages in the order Master, Scene (environment), UITools (tool).
        /// </summary>
        private void GetAllVolumes(string message) {
            Messaging.Send(MasterVolumeChangeTopic, ZensatraManager<UserVolumeMixerManager>.Instance.GetChannelSliderValue(VolumeChannel.Master));
            Messaging.Send(EnvironmentVolumeChangeTopic, ZensatraManager<UserVolumeMixerManager>.Instance.GetChannelSliderValue(VolumeChannel.Scene));
            Messaging.Send(ToolVolumeChangeTopic, ZensatraManager<UserVolumeMixerManager>.Instance.GetChannelSliderValue(VolumeChannel.UITools));
        }

        private void ChangeVolumeLevel(string message) {
            var data = JsonUtility.FromJson<VolumeLevel>(message);
            // An unknown name only logs an error and still falls through to GetAllVolumes, so the
            // sender gets the current values in either case.
            switch (data.name) {
                case "MasterVolume":
                    ZensatraManager<UserVolumeMixerManager>.Instance.OnSliderValueChanged(VolumeChannel.Master, data.level);
                    break;
                case "EnvironmentVolume":
                    ZensatraManager<UserVolumeMixerManager>.Instance.OnSliderValueChanged(VolumeChannel.Scene, data.level);
                    break;
                case "ToolVolume":
                    ZensatraManager<UserVolumeMixerManager>.Instance.OnSliderValueChanged(VolumeChannel.UITools, data.level);
                    break;
                default:
                    Debug.LogError("AudioSetting::ChangeVolumeLevel: Unrecognized level " + data.name);
                    break;
            }

            // Reports the mixer's current values for all three channels after the change, not only
            // the channel that changed.
            GetAllVolumes(null);
        }

        /// <summary>
        /// The private string overload is the message handler; AddListener selects it over the
        /// public bool overload by delegate type.
        /// </summary>
        private void SetVoiceComm(string message) {
            var data = JsonUtility.FromJson<BooleanMessage>(message);
            SetVoiceCommInternal(data.value);
        }

        private void SetVoiceCommInternal(bool active) {
            ZensatraManager<UserVolumeMixerManager>.Instance.SetVoipOnly(active);
        }

        private void SetDspTogglesInternal(bool normalization, bool noiseGate, bool echoCancellation) {
            Zensatra.Audio.Microphone.ToggleDspFeatures(normalization, noiseGate, echoCancellation);
        }

        /// <summary>
        /// Static entry point for code that holds no reference to the component.
        /// </summary>
        public static void SetVoiceComm(bool active) {
            if (instance) {
                instance.SetVoiceCommInternal(active);
            }
        }

        /// <summary>
        /// Registered directly as a listener. It parses the message before checking instance, so
        /// with no instance the message is parsed and then dropped.
        /// </summary>
        public static void SetDspToggles(string message) {
            var toggles = JsonUtility.FromJson<DspToggles>(message);
            if (instance) {
                instance.SetDspTogglesInternal(toggles.normalization, toggles.noiseGate, toggles.echoCancellation);
            }
        }

        /// <summary>
        /// Unlike SetDspToggles, this calls Microphone.SetDspParameters directly and does not go
        /// through instance.
        /// </summary>
        public static void SetDspSettings(string message) {
            var settings = JsonUtility.FromJson<DspSettings>(message);

            Zensatra.Audio.Microphone.SetDspParameters(
                settings.lowerThreshold,
                settings.upperThreshold,
                settings.holdTime,
                settings.attack,
                settings.release,
                settings.energyThreshold,
                settings.gainOneThreshold,
                settings.gainTwoThreshold,
                settings.muMax,
                settings.muAfterSilence,
                settings.thresholdBackground,
                settings.thresholdForeground,
                settings.thresholdBackgroundDetectionOff,
                settings.thresholdForegroundDetectionOff,
                settings.thresholdSilence,
                settings.resetSpeed,
                settings.adaptationTimeAfterSilence
            );
        }
    }
}
