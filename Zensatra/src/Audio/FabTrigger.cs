using Zensatra.Managers;
using UnityEngine;
using Zensatra.Audio.Events;

namespace Zensatra.Audio
{
    public class FabTrigger : MonoBehaviour
    {
        /// <summary>
        /// Only keyR through keyI go to TriggerAudio together with obj.
        /// </summary>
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
            // Each key is checked separately with GetKeyDown, so keys pressed in the same frame
            // each fire once, in order R to P, and a held key does not repeat.
            if (UnityEngine.Input.GetKeyDown(KeyCode.R))
            {
                // The null-conditional call skips silently when no AudioEventManager exists.
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(keyR,obj);
            }
            if (UnityEngine.Input.GetKeyDown(KeyCode.T))
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(keyT,obj);
            }
            if (UnityEngine.Input.GetKeyDown(KeyCode.Y))
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(keyY, obj);
            }
            if (UnityEngine.Input.GetKeyDown(KeyCode.U))
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(keyU, obj);
            }
            if (UnityEngine.Input.GetKeyDown(KeyCode.I))
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(keyI, obj);
            }
            if (UnityEngine.Input.GetKeyDown(KeyCode.O))
            {
                // Live events get only the key string; obj is not passed.
                ZensatraManager<AudioEventManager>.Instance?.TriggerLiveEvents(keyO);
            }
            if (UnityEngine.Input.GetKeyDown(KeyCode.P))
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerLiveEvents(keyP);
            }
        }

        
    }
}
