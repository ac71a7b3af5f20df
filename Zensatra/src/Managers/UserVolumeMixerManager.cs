/*
 * Keeps the three user volume levels (Master, UI, Scene) and a voice-only flag, restoring them
 * from PlayerPrefs in Awake. Slider changes are saved right away and reported through
 * VolumeChanged. The voice-only flag is only written in OnDestroy. Slider values are turned into
 * decibels through SliderAdjustmentCurve, and audio mixers are held as one instantiated master
 * plus an optional list.
 */
using System;
using System.Collections.Generic;
using Zensatra.Audio;
using UnityEngine;

namespace Zensatra.Managers
{
    [AllowImplicitInstantiation]
    public class UserVolumeMixerManager : ZensatraManager<UserVolumeMixerManager>
    {
        public ZensatraAudioMixer MasterMixerPrefab;
        /// <summary>
        /// Maps a slider value to a 0 to 1 gain before it is scaled to decibels in
        /// ConvertSliderValueToDecibel.
        /// </summary>
        public AnimationCurve SliderAdjustmentCurve;
        private ZensatraAudioMixer masterMixer;
        public List<ZensatraAudioMixer> optionalMixers;
        /// <summary>
        /// The stored int is inverted: 0 means VoipOnly is on and 1 means it is off.
        /// </summary>
        int boolAsInt = 1;
        
        public Action<VolumeChannel, float> VolumeChanged;
        public Action<Boolean> VoinOnlySet;

        private const string masterVolume = "Volume.Master";
        private const string uiVolume = "Volume.UI";
        private const string sceneVolume = "Volume.Scene";
        private const string isVoipOnly = "Volume.VoipOnlyOn";

        /// <summary>
        /// The levels are static and start at 1 until LoadSavedVolumeLevels finds a saved value.
        /// </summary>
        public static float Master
        {
            get;
            private set;
        } = 1f;

        public static float UI
        {
            get;
            private set;
        } = 1f;

        public static float Scene
        {
            get;
            private set;
        } = 1f;

        public Boolean VoipOnly
        {
            get;
            private set;
        }

        protected override void Awake()
        {
            base.Awake();

            // Load the saved volume levels
            LoadSavedVolumeLevels();
            
            // Create the master mixer object from the prefab
            this.masterMixer = Instantiate(MasterMixerPrefab, this.transform);
            this.masterMixer.SetAsMasterMixer();
            
            // The list is replaced with a new empty one, so any mixers assigned in the Inspector
            // are dropped.
            optionalMixers = new List<ZensatraAudioMixer>();
        }

        private void OnDestroy() {
            if (VoipOnly) {
                // VoipOnly true is written as 0, false as 1, matching how LoadSavedVolumeLevels
                // reads the value back.
                boolAsInt = 0;
            }
            else {
                boolAsInt = 1;
            }
            PlayerPrefs.SetInt(isVoipOnly, boolAsInt);
        }

        public void OnSliderValueChanged(VolumeChannel channel, float value)
        {
            switch (channel)
            {
                case VolumeChannel.Master:
                    Master = value;
                    PlayerPrefs.SetFloat(masterVolume, Master);
                    break;

                case VolumeChannel.UITools:
                    UI = value;
                    PlayerPrefs.SetFloat(uiVolume, UI);
                    break;

                case VolumeChannel.Scene:
                    Scene = value;
                    PlayerPrefs.SetFloat(sceneVolume, Scene);
                    break;
            }

            // While VoipOnly is on, only Master changes are reported; for example a Scene change
            // to 0.3 is saved but VolumeChanged is not raised.
            if (!this.VoipOnly || channel == VolumeChannel.Master) 
            {
                VolumeChanged?.Invoke(channel, value);
            }            
        }

        public void SetVoipOnly(Boolean onlyVoip)
        {
            this.VoipOnly = onlyVoip;
            // The flag is not written to PlayerPrefs here; that happens in OnDestroy.
            this.VoinOnlySet?.Invoke(onlyVoip);
        }

        public float GetChannelValueInDecibels(VolumeChannel volCh)
        {
            // Stays -100 for any channel the switch does not handle.
            float value = -100.0f;
            switch (volCh)
            {
                case VolumeChannel.Master:
                    value = ConvertSliderValueToDecibel(Master);
                    break;

                case VolumeChannel.UITools:
                    value = ConvertSliderValueToDecibel(UI);
                    break;

                case VolumeChannel.Scene:
                    value = ConvertSliderValueToDecibel(Scene);
                    break;
            }

            return value;
        }

        public float GetChannelSliderValue(VolumeChannel channel)
        {
            // Stays -1 for any channel the switch does not handle, which a real slider value never
            // is if sliders stay in 0..1.
            float value = -1.0f;
            switch (channel)
            {
                case VolumeChannel.Master:
                    value = Master;
                    break;

                case VolumeChannel.UITools:
                    value = UI;
                    break;

                case VolumeChannel.Scene:
                    value = Scene;
                    break;
            }

            return value;
        }

        private float ConvertSliderValueToDecibel(float sliderValue)
        {
            float value = this.SliderAdjustmentCurve.Evaluate(sliderValue);
            // A curve value of 1 gives 0 dB, 0.5 gives -40 dB, and 0 gives -80 dB.
            return (1.0f - value) * -80f;
        }

        public void AddOptionalMixer(ZensatraAudioMixer mixer)
        {
            this.optionalMixers.Add(mixer);
        }

        public void RemoveOptionalMixer(ZensatraAudioMixer mixer)
        {
            // Only the first occurrence of the mixer is removed.
            if(this.optionalMixers.Contains(mixer))
            {
                int index = this.optionalMixers.IndexOf(mixer);
                optionalMixers.RemoveAt(index);
            }
        }

        private void LoadSavedVolumeLevels()
        {
            // Restore the saved volumes
            if(PlayerPrefs.HasKey(masterVolume))
            {
                Master = PlayerPrefs.GetFloat(masterVolume);
            }

            if(PlayerPrefs.HasKey(uiVolume))
            {
                UI = PlayerPrefs.GetFloat(uiVolume);
            }

            if(PlayerPrefs.HasKey(sceneVolume))
            {
                Scene = PlayerPrefs.GetFloat(sceneVolume);
            }

            // If the key is missing, VoipOnly keeps its default of false.
            if (PlayerPrefs.HasKey(isVoipOnly)) {
                boolAsInt = PlayerPrefs.GetInt(isVoipOnly);
                if (boolAsInt == 0) {
                    VoipOnly = true;
                }
                else {
                    VoipOnly = false;
                }
            }
        }
    }
}
