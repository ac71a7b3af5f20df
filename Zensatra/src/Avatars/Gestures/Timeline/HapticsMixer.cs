/*
 * Sends controller vibration for one hand while timeline clips on this track are active, and only
 * when the director's leader is the local avatar. Each frame it sums clip amplitudes weighted by
 * their input weights, clamps the total to 0..1 and sends an impulse that lasts one frame's delta
 * time.
 */
using Zensatra.Tools;
using UnityEngine;
using UnityEngine.Playables;

namespace Zensatra.Avatars.Gestures.Timeline
{
    [System.Serializable]
    public class HapticsMixer : PlayableBehaviour
    {
        public HapticsTrack.HandIndex Hand;

        /// <summary>
        /// Taken from player data on the first frame that supplies a director, and retried on every
        /// frame until then.
        /// </summary>
        private AvatarGestureDirector director;

        // Called once per frame for each playable property the PlayableObject is targeting
        public override void ProcessFrame(Playable playable, FrameData info, object playerData)
        {
            if (director == null)
            {
                director = playerData as AvatarGestureDirector;
            }

            if (director == null || director.Leader != Avatars.Local)
            {
                return;
            }

            var inputCount = playable.GetInputCount();
            var amplitude = 0.0f;

            for (var i = 0; i < inputCount; ++i)
            {
                var weight = playable.GetInputWeight(i);

                // Every input is cast to the haptics behaviour type, so each clip on this track
                // must use it.
                var inputPlayable = (ScriptPlayable<HapticsPlayableBehaviour>)playable.GetInput(i);
                var input = inputPlayable.GetBehaviour();

                // Example: amplitude 0.8 at weight 0.5 plus 0.6 at weight 0.5 gives 0.7.
                amplitude += input.Amplitude * weight;
            }

            if (amplitude > 0.0f)
            {
                // The impulse lasts one frame, so it is renewed every frame while the amplitude
                // stays above zero.
                VRTools.SendHapticImpulse((int)Hand, 0u, Mathf.Clamp01(amplitude), Time.deltaTime);
            }
        }
    }
}
