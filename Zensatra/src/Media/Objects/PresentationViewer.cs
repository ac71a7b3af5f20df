/*
 * Screen component that shows the current presentation's texture on a RawImage and routes its
 * audio to a list of AVPro AudioOutput components. It follows MediaManager's presentation start
 * and stop events, subscribing itself as both texture and audio consumer while a presentation runs
 * and showing the screen-saver material otherwise. Start catches up with a presentation already
 * running, and OnDisable unsubscribes from an active one. Audio outputs are switched on only while
 * the RawImage is enabled, which SetActive controls.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Browser;
using RenderHeads.Media.AVProVideo;
using UnityEngine.XR;
using UnityEngine.UI;

namespace Zensatra.Media.Objects
{
    public class PresentationViewer : MonoBehaviour, ITextureConsumer, IAudioConsumer
    {
        [SerializeField, Tooltip("Whether this PresentationViewer should update it's AudioComponent spatialization based on DesktopMode.")]
        private bool updateSpatialization = false;
        
        [SerializeField] private RawImage target;
        [SerializeField] private Material screenSaverMaterial;
        [SerializeField] private List<AudioOutput> audioOutputs = new List<AudioOutput>();

        private void Start()
        {
            // Catches up with a presentation that was already running before this component
            // started; otherwise audio starts switched off.
            if (MediaManager.PresentationActive)
                OnPresentationStart(MediaManager.GetCurrentPresentationId());
            else
                SetAudioOutputActive(false);
        }

        private void OnEnable()
        {
            // Reset to the screen saver on every enable, before any source arrives.
            target.material = screenSaverMaterial;
            MediaManager.PresentationStart += OnPresentationStart;
            MediaManager.PresentationStop += OnPresentationStop;
        }

        private void OnDisable()
        {
            // Treats disabling as a stop, so the manager drops this consumer and the outputs are
            // switched off.
            if (MediaManager.PresentationActive)
                OnPresentationStop(MediaManager.GetCurrentPresentationId());

            MediaManager.PresentationStart -= OnPresentationStart;
            MediaManager.PresentationStop -= OnPresentationStop;
        }

        private void OnPresentationStart(string presentationId)
        {
            SetAudioOutputActive(true);
            MediaManager.Subscribe(presentationId, this, this);
        }

        private void OnPresentationStop(string presentationId)
        {
            MediaManager.Unsubscribe(presentationId, this, this);
            SetAudioOutputActive(false);
        }

        /// <summary>
        /// Enables all registered AudioOutput components.
        /// </summary>
        private void SetAudioOutputActive(bool active)
        {
            // A disabled RawImage forces false: SetAudioOutputActive(true) with target.enabled
            // false turns every output off.
            active = target.enabled ? active : false;

            Debug.Log($"PresentationView::SetAudioOutputActive: {active}");

            for (int i = 0; i < audioOutputs.Count; i++)
            {
                AudioOutput audioOutput = audioOutputs[i];

                if (audioOutput != null)
                {
                    audioOutput.SetAudioSourceEnabled(active);
                    audioOutput.enabled = active;
                }
            }
        }

        /// <summary>
        /// Sets the player for all registered AudioOutput components.
        /// </summary>
        private void SetMediaPlayer(MediaPlayer player)
        {
            Debug.Log($"PresentationView::SetMediaPlayer: {(player == null ? "Setting player to null" : (object)player)}");

            for (int i = 0; i < audioOutputs.Count; i++)
            {
                AudioOutput audioOutput = audioOutputs[i];

                if (audioOutput != null)
                {
                    // Outputs without an AudioSource keep their current player.
                    if (audioOutput.GetAudioSource() != null)
                    {
                        audioOutput.Player = player;
                    }
                }
            }
        }

        void ITextureConsumer.SetSource(ITextureProducer source)
        {
            // Takes both texture and material from the producer, replacing the screen-saver
            // material set on enable.
            target.texture = source.GetTexture();
            target.material = source.GetMaterial();
        }

        void ITextureConsumer.RemoveSource()
        {
            target.texture = null;
            target.material = screenSaverMaterial;
        }

        void IAudioConsumer.SetSource(IAudioProducer producer)
        {
            // If the producer yields no MediaPlayer, the outputs keep whatever player they already
            // had.
            if (producer.TryGetSource(out var source))
                SetMediaPlayer(source);
        }

        void IAudioConsumer.RemoveSource()
        {
            // Unity's overloaded equality makes this true once the component is destroyed, so a
            // late detach does not touch the outputs.
            if (this == null)
                return;

            SetMediaPlayer(null);
        }

        public void Close()
        {
            Destroy(gameObject);
        }

        public void SetActive(bool active)
        {
            
            Debug.Log($"PresentationViewer::SetActive: {active}");

            //Need this because nonVR and VR screens are children on same GameObject
            target.enabled = active;
            
            // Disabling the screen also switches its audio off, while enabling passes true
            // straight through whether or not a presentation is running.
            SetAudioOutputActive(active);
        }
    }
}
