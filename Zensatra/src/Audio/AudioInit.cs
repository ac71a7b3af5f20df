/*
 * Waits until the AudioEventManager manager reports an instance, then activates each listed
 * GameObject in list order. Entries that are null are skipped.
 */
using System.Collections;
using System.Collections.Generic;
using Zensatra.Audio.Events;
using Zensatra.Managers;
using UnityEngine;

namespace Zensatra.Audio
{
    public class AudioInit : MonoBehaviour
    {
        public List<GameObject> AudioObjectsActivationOrder = new List<GameObject>();

        IEnumerator Start()
        {
            yield return new WaitUntil(() => ZensatraManager<AudioEventManager>.HasInstance);

            for (var i = 0; i < AudioObjectsActivationOrder.Count; i++)
            {
                AudioObjectsActivationOrder[i]?.SetActive(true);
            }
        }
    }
}
