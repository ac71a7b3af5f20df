/*
 * Lets other components or UI mute or unmute the local microphone through its shared static mute
 * flag.
 */
using UnityEngine;

namespace Zensatra.Audio
{
    public class MicrophoneMute : MonoBehaviour
    {
        public void SetMute(bool value)
        {
            Microphone.IsMuted = value;
        }

        public void Mute()
        {
            SetMute(true);
        }

        public void UnMute()
        {
            SetMute(false);
        }
    }
}
