// Stand-in for the dearVR spatializer (DearVR: DearVRSource, DearVRSerializedReverb), written from
// this program's calls only. There is no spatializer here: playing goes to the AudioSource on the
// same object, reverb sends are only kept.
using System;
using UnityEngine;

namespace DearVR
{
    [Serializable]
    public class DearVRSerializedReverb { }

    public class DearVRSource : MonoBehaviour
    {
        DearVRSerializedReverb[] reverbSends;
        AudioSource Source => GetComponent<AudioSource>();

        public void DearVRPlay() => Source?.Play();
        public void DearVRStop() => Source?.Stop();
        public void DearVRPlayOneShot(AudioClip clip) => Source?.PlayOneShot(clip);
        public void SetReverbSends(DearVRSerializedReverb[] sends) => reverbSends = sends;
    }
}
