// Blank placeholders for the audio data that is not written: the volume mixer manager's slider
// curve and its master mixer's groups (one exposed volume per channel), and the UI sounds, one
// template each (a second of silence played by its AudioEvents) in an AudioEventsList under the
// audio event manager.
using System;
using System.Linq;
using UnityEngine;
using Zensatra.Audio;
using Zensatra.Audio.Events;
using Zensatra.Managers;

namespace Player
{
    static class AudioPlaceholders
    {
        // The sounds the code triggers by name.
        static readonly string[] UISounds =
        {
            "Tools/Help/Press", "Tools/Settings/Press", "Tools/Microphone/Toggle/On/Press", "Tools/Microphone/Toggle/Off/Press",
            "Tools/VRMode/Toggle/On/Press", "Tools/VRMode/Toggle/Off/Press", "Tools/Mouselook/Toggle/On/Press",
            "Tools/Mouselook/Toggle/Off/Press", "Tools/Tablet/OpenTablet/Press", "Tools/Tablet/CloseTablet/Press",
        };

        // The slider maps linearly to decibels (1 is 0 dB, 0 is -80 dB).
        public static void Fill(UserVolumeMixerManager manager)
        {
            manager.SliderAdjustmentCurve = new AnimationCurve(new Keyframe(0, 0, 1, 1), new Keyframe(1, 1, 1, 1));
            manager.MasterMixerPrefab.AudioGroups = Enum.GetValues<VolumeChannel>()
                .Select(c => new ZensatraAudioMixerChannel { ExposedVariableName = c + "Volume", VolumeChannel = c }).ToArray();
        }

        public static void Fill(GameObject audioEventManager)
        {
            var list = new GameObject("UISounds");
            list.SetActive(false);
            list.transform.SetParent(audioEventManager.transform, false);
            var events = list.AddComponent<AudioEventsList>();
            events.Category = "UI";
            events.AudioEvents = UISounds.ToList();
            foreach (var sound in UISounds)
            {
                var template = new GameObject(sound);
                template.transform.SetParent(list.transform, false);
                template.AddComponent<AudioSource>().playOnAwake = false;
                template.AddComponent<AudioClipList>().Clips.Add(AudioClip.Create(sound, 48000, 1, 48000, false));
                template.AddComponent<AudioEvents>().events.Add(new AudioEvent { Type = AudioEventType.Play, Name = sound });
            }
            list.SetActive(true);
        }
    }
}
