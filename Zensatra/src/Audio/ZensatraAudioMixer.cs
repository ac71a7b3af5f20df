/*
 * Applies the user's volume settings from UserVolumeMixerManager to exposed parameters of one
 * AudioMixer. On Awake it registers with the manager (unless flagged as master), subscribes to
 * volume and voice-only changes, and applies the current values one fixed-update step later. Each
 * ZensatraAudioMixerChannel links a volume channel to an exposed parameter name. OnDestroy
 * unsubscribes and unregisters.
 */
using Zensatra.Managers;
using System.Collections;
using UnityEngine;
using UnityEngine.Audio;

namespace Zensatra.Audio
{
    /// <summary>
    /// Handles the mixer output for one object.
    /// </summary>
    public class ZensatraAudioMixer : MonoBehaviour
    {
        public AudioMixer Mixer = null; //Which mixer this is set to operate with
        public ZensatraAudioMixerChannel[] AudioGroups = null;


        /// <summary>
        /// Read only in Awake, so SetAsMasterMixer has to run before Awake for the optional-mixer
        /// registration to be skipped.
        /// </summary>
        private bool isMasterMixer = false;

        private void Awake()
        {
            if(!isMasterMixer)
                ZensatraManager<UserVolumeMixerManager>.Instance.AddOptionalMixer(this);

            StartCoroutine(SetupVolumes());
            ZensatraManager<UserVolumeMixerManager>.Instance.VolumeChanged += SetVolume;
            ZensatraManager<UserVolumeMixerManager>.Instance.VoinOnlySet += OnVoipOnlySet;
        }

        private IEnumerator SetupVolumes()
        {
            // Initial values are applied one fixed-update step after Awake instead of inside Awake
            // itself.
            yield return new WaitForFixedUpdate();

            foreach (ZensatraAudioMixerChannel c in AudioGroups)
            {
                SetVolume(c.VolumeChannel, ZensatraManager<UserVolumeMixerManager>.Instance.GetChannelSliderValue(c.VolumeChannel));
            }

            // Voice-only mode is applied after the per-channel volumes, so its -80 dB settings
            // override them when it is on.
            OnVoipOnlySet(ZensatraManager<UserVolumeMixerManager>.Instance.VoipOnly);
        }

        private void OnDestroy()
        {
            // Guarded so teardown does not touch the manager when no instance exists.
            if (ZensatraManager<UserVolumeMixerManager>.HasInstance)
            {
                ZensatraManager<UserVolumeMixerManager>.Instance.VolumeChanged -= SetVolume;
                ZensatraManager<UserVolumeMixerManager>.Instance.VoinOnlySet -= OnVoipOnlySet;
                ZensatraManager<UserVolumeMixerManager>.Instance.RemoveOptionalMixer(this);
                
            }

        }

        /// <summary>
        /// The value argument is not used; the decibel level is read from the manager for the
        /// channel.
        /// </summary>
        private void SetVolume(VolumeChannel volumeChannel, float value)
        {
            if (Mixer == null)
            {
                Debug.LogError("ZensatraAudioMixer::SetVolume: Mixer is null!");
                return;
            }

            float db = ZensatraManager<UserVolumeMixerManager>.Instance.GetChannelValueInDecibels(volumeChannel);
            foreach (ZensatraAudioMixerChannel c in AudioGroups)
            {
                // Several groups can share one channel; each matching group gets the same level.
                if(c.VolumeChannel == volumeChannel)
                {
                    Mixer.SetFloat(c.ExposedVariableName, db);
                }
            }
        }

        private void OnVoipOnlySet(bool voipOnly)
        {
            if (Mixer == null)
            {
                Debug.LogError("ZensatraAudioMixer::OnVoipOnlySet: Mixer is null!");
                return;
            }

            if(voipOnly)
            {
                foreach (ZensatraAudioMixerChannel c in AudioGroups)
                {
                    // Call groups are never changed here, so call audio keeps its own level in
                    // both modes.
                    if (c.VolumeChannel != VolumeChannel.Call)
                    {
                        Mixer.SetFloat(c.ExposedVariableName, -80); // silence everything except call audio
                    }
                }
            }
            else
            {
                foreach (ZensatraAudioMixerChannel c in AudioGroups)
                {
                    if (c.VolumeChannel != VolumeChannel.Call)
                    {
                        Mixer.SetFloat(c.ExposedVariableName,
                            ZensatraManager<UserVolumeMixerManager>.Instance.GetChannelValueInDecibels(c.VolumeChannel)); // restore audio
                    }
                }
            }
        }

        public void SetAsMasterMixer()
        {
            isMasterMixer = true;
        }
    }


}
