/*
 * Coroutine, run through StartCoroutine, that moves a source's volume linearly from its current
 * value to targetVolume over duration seconds, one step per frame; a duration of zero or less
 * leaves the volume unchanged.
 */
using UnityEngine;
using System.Collections;

namespace Zensatra.Audio
{
    public static class FadeAudioSource
    {
        public static IEnumerator StartFade(AudioSource audioSource, float duration, float targetVolume)
        {
            float currentTime = 0;
            float start = audioSource.volume;

            while (currentTime < duration)
            {
                currentTime += Time.deltaTime;
                // Lerp clamps the ratio at 1, so the last step lands exactly on targetVolume even
                // if time overshoots.
                audioSource.volume = Mathf.Lerp(start, targetVolume, currentTime / duration);
                yield return null;
            }

            yield break;
        }

    }
}
