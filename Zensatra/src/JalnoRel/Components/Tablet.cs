/*
 * Connects the tablet UI to the messaging layer. It opens and closes the tablet, passes hotkey,
 * presentation viewer and drag mode settings to it, and reports its visibility. Visibility is sent
 * on TabletChangeTopic whenever UI.Tablet raises VisibilityChange, and also in answer to an init
 * data request, so listeners get the current state without waiting for a change. Each visibility
 * change also fires the matching open or close audio event.
 */
using System;

using Zensatra.Audio.Events;
using Zensatra.JalnoRel.UI;
using Zensatra.Managers;

using Vuplex.WebView;

namespace Zensatra.JalnoRel.Components
{
    public class Tablet : UnityEngine.MonoBehaviour
    {
        public const string OpenTabletTopic = "Open tablet";
        public const string CloseTabletTopic = "Close tablet";
        public const string TabletChangeTopic = "Tablet status change";

        public const string SetHotkeysActiveTopic = "Enable hotkeys";

        public const string ChangeDragModeTopic = "Change drag mode";

        public const string SetPresentationViewerActiveTopic = "Tablet.SetPresentationViewerVisible";

        /// <summary>
        /// Event names passed to AudioEventManager.TriggerLiveEvents.
        /// </summary>
        private const string OpenTabletAudioTriggerMessage = "Tools/Tablet/OpenTablet/Press";
        private const string CloseTabletAudioTriggerMessage = "Tools/Tablet/CloseTablet/Press";


        private void OnEnable()
        {
            UI.Tablet.VisibilityChange += OnTabletVisibilityChange;

            Messaging.InitDataRequest += OnInitDataRequest;

            Messaging.AddListener(OpenTabletTopic, OpenTablet);
            Messaging.AddListener(CloseTabletTopic, CloseTablet);

            Messaging.AddListener(ChangeDragModeTopic, ChangeDragMode);

            Messaging.AddListener(SetHotkeysActiveTopic, SetHotkeysActive);

            Messaging.AddListener(SetPresentationViewerActiveTopic, SetPresentationViewerActive);
        }

        private void OnDisable()
        {
            UI.Tablet.VisibilityChange -= OnTabletVisibilityChange;

            Messaging.InitDataRequest -= OnInitDataRequest;

            Messaging.RemoveListener(OpenTabletTopic, OpenTablet);
            Messaging.RemoveListener(CloseTabletTopic, CloseTablet);

            Messaging.RemoveListener(ChangeDragModeTopic, ChangeDragMode);

            Messaging.RemoveListener(SetHotkeysActiveTopic, SetHotkeysActive);

            Messaging.RemoveListener(SetPresentationViewerActiveTopic, SetPresentationViewerActive);
        }

        private void OnInitDataRequest()
        {
            // Sends the current visibility so a newly initialised listener starts in sync.
            Messaging.Send(TabletChangeTopic, UI.Tablet.Visible);
        }

        private void OnTabletVisibilityChange(Boolean visible)
        {
            Messaging.Send(TabletChangeTopic, visible);

            // Trigger an audio event when the tablet is opened/closed.
            ZensatraManager<AudioEventManager>.Instance
                .TriggerLiveEvents(visible ? OpenTabletAudioTriggerMessage : CloseTabletAudioTriggerMessage);
        }

        /// <summary>
        /// The message payload is ignored here and in CloseTablet.
        /// </summary>
        private void OpenTablet(string message)
        {
            UI.Tablet.Show();
        }

        private void CloseTablet(string message)
        {
            UI.Tablet.Hide();
        }

        /// <summary>
        /// The payload is a JSON BooleanMessage, and its value is passed straight to the tablet.
        /// </summary>
        private void SetHotkeysActive(string message)
        {
            UnityEngine.Debug.Log("Tablet::SetHotkeysActive: " + message);
            UI.Tablet.SetHotkeysActive(UnityEngine.JsonUtility.FromJson<BooleanMessage>(message).value);
        }

        /// <summary>
        /// Parsed the same way as SetHotkeysActive.
        /// </summary>
        private void SetPresentationViewerActive(string message)
        {
            UnityEngine.Debug.Log("Tablet::SetPresentationViewerActive: " + message);
            UI.Tablet.SetPresentationViewerActive(UnityEngine.JsonUtility.FromJson<BooleanMessage>(message).value);
        }

        /// <summary>
        /// "Drag" maps to DragWithinPage and "Scroll" to DragToScroll. Any other value logs an
        /// error and falls back to DragToScroll, which is still applied to the tablet.
        /// </summary>
        private void ChangeDragMode(string data)
        {
            UnityEngine.Debug.Log("Tablet::ChangeDragMode: " + data);

            StringMessage message = UnityEngine.JsonUtility.FromJson<StringMessage>(data);
            var dragMode = DragMode.DragToScroll;

            switch (message.value)
            {
                case "Drag":
                    dragMode = DragMode.DragWithinPage;
                    break;
                case "Scroll":
                    dragMode = DragMode.DragToScroll;
                    break;
                default:
                    UnityEngine.Debug.LogError("Tablet::ChangeDragMode: Unknown drag mode " + message.value);
                    break;
            }

            UI.Tablet.SetTabletDragMode(dragMode);
        }

    }
}
