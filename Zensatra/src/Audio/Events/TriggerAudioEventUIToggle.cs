/*
 * Sends one of two named audio events to the AudioEventManager when the Toggle on this object is
 * clicked. It picks onAudioEvent or offAudioEvent from the toggle's isOn value at click time and
 * aims at target or this GameObject. FormerlySerializedAs keeps values saved under the capitalised
 * field names.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Serialization;
using Zensatra.Managers;

namespace Zensatra.Audio.Events
{
    [RequireComponent(typeof(Toggle))]
    public class TriggerAudioEventUIToggle : MonoBehaviour, IPointerClickHandler
    {
        private Toggle toggle;

        [FormerlySerializedAs("Target"), SerializeField] public GameObject target;
        [FormerlySerializedAs("OnAudioEvent"), SerializeField] public string onAudioEvent;
        [FormerlySerializedAs("OffAudioEvent"), SerializeField] public string offAudioEvent;

        private void Awake()
        {
            toggle = GetComponent<Toggle>();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(toggle.isOn ? onAudioEvent : offAudioEvent, target != null ? target : gameObject);
        }
    }
}
