/*
 * Hosts one video and its browser-based controls. Initialize creates a VideoPlayer with a starting
 * state, and its callback AttachToContent takes control of the player, hooks its events,
 * optionally starts a presentation, subscribes videoConsumer, and creates a second WebView for the
 * controls. ControlWebViewInitialized sets up that view, registers this Video with
 * Components.Video and Messaging, and loads the control page. Player state and metadata are
 * re-raised keyed by the control's Id. Close undoes all of this and destroys both media objects
 * and the GameObject. As IAudioConsumer, it points each usable AudioOutput at the producer's
 * MediaPlayer or clears it.
 */
using System;
using System.Collections.Generic;
using Zensatra.JalnoRel.Components;
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Media.Objects;
using Zensatra.Protocol.Proto.Presentation;
using RenderHeads.Media.AVProVideo;
using UnityEngine;
using Vuplex.WebView;

namespace Zensatra.JalnoRel.UI {
    public class Video : MonoBehaviour, IAudioConsumer {
        [SerializeField] private List<AudioOutput> audioOutputs = new List<AudioOutput>();
        [SerializeField] private Canvas canvas;
        /// <summary>
        /// Passed to InitParameters as the size of the control web view.
        /// </summary>
        [SerializeField] private Vector2Int controlSize = new Vector2Int(1366, 1024);
        
        [SerializeField] private RawImageMaterialConsumer videoConsumer;

        /// <summary>
        /// Null until ControlWebViewInitialized runs.
        /// </summary>
        private WebView control;
        [SerializeField] private RawImageMaterialConsumer controlConsumer;
        [SerializeField] private RectTransform controlRectTransform;

        public VideoPlayer Content { get; private set; }

        public int ContentId {
            get {
                // Logs an error and returns 0 before a player is attached, instead of throwing.
                if (Content == null) {
                    Debug.LogError("Video::ContentId: Content not found!");
                    return 0;
                }
                return Content.Id;
            }
        }

        public int ControlId {
            get {
                // Returns 0 with an error log until the control web view has been created.
                if (control == null) {
                    Debug.LogError("Video::ControlId: Control not found!");
                    return 0;
                }
                return control.Id;
            }
        }

        public event Action<int, VideoPlayer.State> StateChange;
        public event Action<int, VideoPlayer.Metadata> MetadataReady;
        /// <summary>
        /// Both arguments are ignored. The event is keyed by ControlId, so a change before the
        /// control exists reports id 0.
        /// </summary>
        private void OnVideoPlayerStateChange(int id, bool userGenerated) {
            StateChange?.Invoke(ControlId, Content.GetCurrentState());
        }

        private void OnVideoPlayerMetadataReady(int id) {
            MetadataReady?.Invoke(ControlId, Content.GetCurrentMetadata());
        }

        public void HideContent() {
            videoConsumer.SetTargetEnabled(false);
        }

        public void ShowContent() {
            videoConsumer.SetTargetEnabled(true);
        }

        public void AttachToContent(int videoPlayerId, bool presentAfterAttach) {
            Debug.Log($"Video::AttachToVideoPlayer: {videoPlayerId}");
            Content = MediaManager.GetMediaObject<VideoPlayer>(videoPlayerId);
            // Content must be assigned before the event hooks and the presentation, which all
            // refer to it.
            Content.SetControl(true);
            Content.StateChange += OnVideoPlayerStateChange;
            Content.MetadataReady += OnVideoPlayerMetadataReady;
            if (presentAfterAttach) {
                Debug.Log($"Video::AttachToVideoPlayer: Starting presentation for {videoPlayerId}");
                MediaManager.StartPresentation(videoPlayerId, Start.Types.Type.Video);
            }
            // Passing this alongside videoConsumer hands over this IAudioConsumer as well; Close
            // unsubscribes it with the same arguments.
            MediaManager.Subscribe(videoPlayerId, videoConsumer, this);
            // The control view is created only after the player is attached, so
            // ControlWebViewInitialized can rely on Content.
            MediaManager.Create<WebView>("VideoPlayer Controls", ControlWebViewInitialized, new WebView.InitParameters(controlSize));
        }

        public void Close() {
            // Needs both control and Content to be set.
            Debug.Log($"Video::Close: ControlId {ControlId}, VideoPlayerId {Content.Id}");
            control.SetControl(false);
            Content.SetControl(false);
            // Unsubscribing and unhooking events happen before the media objects are destroyed.
            MediaManager.Unsubscribe(control.Id, controlConsumer);
            MediaManager.Unsubscribe(Content.Id, videoConsumer, this);
            Messaging.UnregisterMessageListener(control);
            Messaging.SendMessage -= OnMessagingSendControlMessage;
            Components.Video.Unregister(this);
            Content.StateChange -= OnVideoPlayerStateChange;
            Content.MetadataReady -= OnVideoPlayerMetadataReady;
            // ControlId is read while control still refers to the live object.
            MediaManager.Destroy(ControlId);
            MediaManager.Destroy(Content.Id);
            Destroy(gameObject);
        }

        public void SetMaxTimeDelta(double maxFrameDelta) {
            Content.SetMaxTimeDelta(maxFrameDelta);
        }
        
        private void OnMessagingSendControlMessage(string message) {
            control.PostMessage(message);
        }
        
        private void ControlWebViewInitialized(int controlId) { 
            Debug.Log($"Video::ControlWebViewInitialized: {controlId}");
            control = MediaManager.GetMediaObject<WebView>(controlId);
            control.SetControl(true);
            control.SetDragMode(DragMode.DragWithinPage);
            // The control page is tied to this Video through the instance-id query part.
            control.SetUserAgent(false);
            control.SetRestoreOnTermination(true);
            control.SetCullingCanvas(canvas);
            control.SetInput(canvas, controlRectTransform);
            control.Terminated += OnControlWebViewTerminated;
            MediaManager.Subscribe(controlId, controlConsumer);
            var controlUrl = Messaging.MakeURLForEmbeddedJalnoRel("/", "ui=videocontrol", "instance-id=" + control.Id);
            // Registration waits until the control exists, so a registered Video has a real
            // ControlId.
            Components.Video.Register(this);
            Messaging.RegisterMessageListener(control);
            Messaging.SendMessage += OnMessagingSendControlMessage;
            control.LoadUrl(controlUrl);
            control.SetRestoreUrl(controlUrl);
        }

        public void Initialize(VideoPlayer.State initState, bool isPresenting) {
            Debug.Log($"Video::Initialize: {initState}, isPresenting {isPresenting}");
            // The lambda captures isPresenting and passes it to AttachToContent once the player
            // exists.
            MediaManager.Create<VideoPlayer>(nameof(VideoPlayer), id => {
                AttachToContent(id, isPresenting);
            }, initState);
        }

        private void OnControlWebViewTerminated() {
            Debug.LogError("Video::OnControlWebViewTerminated");
            // The control view restores itself after termination; any running presentation of this
            // content is stopped.
            if (MediaManager.IsPresenting(ContentId)) {
                MediaManager.StopCurrentPresentation();
            }
        }

        void IAudioConsumer.SetSource(IAudioProducer producer) {
            Debug.Log("Video::SetSource");
            // If the producer has no MediaPlayer, the outputs keep their current player.
            if (producer.TryGetSource(out MediaPlayer mediaPlayer)) {
                for (var i = 0; i < audioOutputs.Count; i++) {
                    var audioOutput = audioOutputs[i];
                    // Entries that are null or have no AudioSource are skipped.
                    if(audioOutput == null || audioOutput.GetAudioSource() == null)
                        continue;
                    audioOutput.Player = mediaPlayer;
                }
            } else {
                Debug.LogError("Video::SetSource: MediaPlayer not found!");
            }
        }

        void IAudioConsumer.RemoveSource() {
            Debug.Log("Video::RemoveSource");
            for (var i = 0; i < audioOutputs.Count; i++) {
                var audioOutput = audioOutputs[i];
                // Uses the same filter as SetSource, so only outputs that could have received a
                // player are cleared.
                if(audioOutput == null || audioOutput.GetAudioSource() == null)
                    continue;
                audioOutput.Player = null;
            }
        }
    }
}
