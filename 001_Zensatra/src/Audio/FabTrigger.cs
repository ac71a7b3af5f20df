using Zensatra.Managers;
using UnityEngine;
using Zensatra.Audio.Events;

namespace Zensatra.Audio
{
    public class FabTrigger : MonoBehaviour
    {
        public string keyR;
        public string keyT;
        public string keyY;
        public string keyU;
        public string keyI;
        public string keyO;
        public string keyP;
        public GameObject obj;

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.R))
            {
                // The null-conditional call skips silently when no AudioEventManager exists.
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(keyR,obj);
            }
            if (Input.GetKeyDown(KeyCode.T))
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(keyT,obj);
            }
            if (Input.GetKeyDown(KeyCode.Y))
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(keyY, obj);
            }
            if (Input.GetKeyDown(KeyCode.U))
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(keyU, obj);
            }
            if (Input.GetKeyDown(KeyCode.I))
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(keyI, obj);
            }
            if (Input.GetKeyDown(KeyCode.O))
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerLiveEvents(keyO);
            }
            if (Input.GetKeyDown(KeyCode.P))
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerLiveEvents(keyP);
            }
        }

        
    }
}
