/*
 * Maps pointer presses and drags along a horizontal slider to a volume from 0 to 1, reports each
 * change through VolumeSet, and shows it through the image's fill amount and a handle offset. The
 * stored level is kept apart from the mute flag. Muting reports 0 but keeps the level, so unmuting
 * restores it, and the Volume property reads 0 while muted. Every setter also swaps which of the
 * two mute buttons is active.
 */
using System;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Zensatra.UI.Teamfiles
{
    public class VolumeSlider : MonoBehaviour, IDragHandler, IPointerDownHandler
    {
        public float Volume => isMuted ? 0 : volume;

        [SerializeField]
        private Image slider;

        [SerializeField]
        private GameObject handle;

        [SerializeField]
        private GameObject MuteOnButton;

        [SerializeField]
        private GameObject MuteOffButton;

        private float volume = 1.0f;
        private bool isMuted;

        private RectTransform rectTransform;

        public Action<float> VolumeSet;

        private void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
        }

        public void OnDrag(PointerEventData eventData)
        {
            SetVolume(eventData);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            SetVolume(eventData);
        }

        public void ToggleMute()
        {
            isMuted = !isMuted;
            MuteOnButton.SetActive(!isMuted);
            MuteOffButton.SetActive(isMuted);

            // The local variable shadows the field, so the stored level is untouched. For example,
            // with a level of 0.6 the first toggle reports and shows 0, and the second reports 0.6
            // again.
            var volume = isMuted ? 0.0f : this.volume;
            VolumeSet?.Invoke(volume);
            slider.fillAmount = volume;
            // The handle's x is the volume times this rect's sizeDelta.x, so 0.5 on a sizeDelta.x
            // of 200 puts the handle at 100.
            handle.transform.localPosition = new Vector3(volume * rectTransform.sizeDelta.x,
                handle.transform.localPosition.y,
                handle.transform.localPosition.z);
        }

        public void SetFull()
        {
            isMuted = false;
            MuteOnButton.SetActive(!isMuted);
            MuteOffButton.SetActive(isMuted);

            volume = 1.0f;
            VolumeSet?.Invoke(volume);
            slider.fillAmount = volume;
            handle.transform.localPosition = new Vector3(volume * rectTransform.sizeDelta.x,
                handle.transform.localPosition.y,
                handle.transform.localPosition.z);
        }

        /// <summary>
        /// The value is used as given, with no clamping. A value near 0 marks the slider muted, and
        /// a later ToggleMute then unmutes to that same near-zero level.
        /// </summary>
        public void SetVolume(float volume)
        {
            this.volume = volume;
            VolumeSet?.Invoke(volume);
            slider.fillAmount = volume;
            handle.transform.localPosition = new Vector3(volume * rectTransform.sizeDelta.x,
                handle.transform.localPosition.y,
                handle.transform.localPosition.z);
            
            isMuted = Mathf.Approximately(volume, 0f);
            MuteOnButton.SetActive(!isMuted);
            MuteOffButton.SetActive(isMuted);
        }

        private void SetVolume(PointerEventData eventData)
        {
            Vector2 pointerPosition = slider.transform.InverseTransformPoint(eventData.pointerCurrentRaycast.worldPosition);
            // InverseLerp clamps to 0..1, so a pointer past either end gives 0 or 1. With a rect
            // from -100 to 100, a pointer at x = 50 gives 0.75.
            volume = Mathf.InverseLerp(slider.rectTransform.rect.xMin, slider.rectTransform.rect.xMax, pointerPosition.x);
            VolumeSet?.Invoke(volume);
            slider.fillAmount = volume;
            handle.transform.localPosition = new Vector3(volume * rectTransform.sizeDelta.x,
                handle.transform.localPosition.y,
                handle.transform.localPosition.z);

            isMuted = Mathf.Approximately(volume, 0f);
            MuteOnButton.SetActive(!isMuted);
            MuteOffButton.SetActive(isMuted);
        }
    }
}
