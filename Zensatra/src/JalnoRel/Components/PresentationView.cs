/*
 * Opens the presentation viewer and the control view for the current presentation when their
 * message topics arrive, and broadcasts whether that presentation can be controlled. OnEnable and
 * OnDisable add and remove the same listeners and MediaManager events as pairs. Both open paths
 * place their view through GetSpawnPositionAndRotation. It picks either the tablet's image spawn
 * point or a point in front of the local head. Presentation start and stop both lead to
 * SetControlsActive, so the controls state is sent again after every change.
 */
using System;
using Zensatra.JalnoRel.UI;
using Zensatra.Managers;
using Zensatra.Media.Objects;
using Zensatra.Objects;
using Zensatra.Platforms;
using Zensatra.Protocol.Proto;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using Transform = UnityEngine.Transform;


namespace Zensatra.JalnoRel.Components
{
    public class PresentationView : ZensatraManager<PresentationView>
    {
        private struct VisibilityMessage
        {
            public bool visible;
        }

        private const string OpenViewerTopic = "PresentationView.OpenViewer";
        private const string OpenControlsTopic = "PresentationView.OpenControls";

        private const string SetControlsActiveTopic = "PresentationView.SetControlsActive";

        /// <summary>
        /// The one viewer instance this manager reuses: OpenViewer creates it on first use and
        /// after that only moves it.
        /// </summary>
        private PresentationViewer activeViewer = null;

        [SerializeField] PresentationViewer viewerPrefab;

        private void OnEnable()
        {
            Messaging.AddListener(OpenViewerTopic, OpenViewer);
            Messaging.AddListener(OpenControlsTopic, OpenControlView);

            MediaManager.PresentationStart += OnPresentationEvent;
            MediaManager.PresentationStop += OnPresentationEvent;
        }

        private void OnDisable()
        {
            Messaging.RemoveListener(OpenViewerTopic, OpenViewer);
            Messaging.RemoveListener(OpenControlsTopic, OpenControlView);

            MediaManager.PresentationStart -= OnPresentationEvent;
            MediaManager.PresentationStop -= OnPresentationEvent;
        }


        private void OpenViewer(string message)
        {
            GetSpawnPositionAndRotation(out Vector3 position, out Quaternion rotation);

            // Unity's overloaded null check is also true once the viewer object has been
            // destroyed, so a destroyed viewer is replaced by a new instance instead of being
            // moved.
            if (activeViewer == null)
            {
                activeViewer = Instantiate(viewerPrefab, position, rotation);
            }
            else
            {
                activeViewer.transform.SetPositionAndRotation(position, rotation);
            }
        }

        /// <summary>
        /// Both guards log and return before any view opens, so nothing happens when no
        /// presentation is running or when the current one cannot be controlled.
        /// </summary>
        private void OpenControlView(string message)
        {
            if (!MediaManager.PresentationActive)
            {
                Debug.LogError("PresentationVIew::OpenControlView: No active presentations");
                return;
            }

            if (!MediaManager.CanCurrentPresentationBeControlled())
            {
                Debug.LogError("PresentationView::OpenControls: Can't control current presentation!");
                return;
            }

            // The Video, Document and share cases use this id. The Browser case uses the computed
            // spawn pose instead.
            int sourceId = MediaManager.GetPresentationSourceId(MediaManager.GetCurrentPresentationId());

            GetSpawnPositionAndRotation(out Vector3 position, out Quaternion rotation);

            // A presentation type with no case here opens no view.
            switch (MediaManager.GetCurrentPresentationType())
            {
                case ( Zensatra.Protocol.Proto.Presentation.Start.Types.Type.Browser ):
                {
                    DesktopViewWeb.Open(position, rotation);
                    break;
                }

                case ( Zensatra.Protocol.Proto.Presentation.Start.Types.Type.Video ):
                {
                    Video.OpenView(sourceId);
                    break;
                }

                case ( Zensatra.Protocol.Proto.Presentation.Start.Types.Type.Document ):
                {
                    Document.OpenView(sourceId);
                    break;
                }

                case ( Zensatra.Protocol.Proto.Presentation.Start.Types.Type.Screenshare ):
                case ( Zensatra.Protocol.Proto.Presentation.Start.Types.Type.Dailyshare ):
                {
                    Web.OpenControlView(sourceId);
                    break;
                }
            }
        }

        private void GetPresentationState(string message)
        {
            SetControlsActive();
        }

        /// <summary>
        /// Sends the current controllability as a BooleanMessage on SetControlsActiveTopic, so
        /// listeners get true or false on every call.
        /// </summary>
        private void SetControlsActive()
        {
            bool canBeControlled = MediaManager.CanCurrentPresentationBeControlled();

            Debug.Log($"PresentationView::SetControlsActive: {canBeControlled}");

            Messaging.Send(new Message<BooleanMessage> { topic = SetControlsActiveTopic, args = new BooleanMessage { value = canBeControlled } });
        }

        /// <summary>
        /// The string payload is not read, so start and stop are handled the same way.
        /// </summary>
        private void OnPresentationEvent(string obj)
        {
            SetControlsActive();
        }

        /// <summary>
        /// Defaults to the tablet's image spawn point. In KBAM desktop mode it returns a pose 1
        /// unit along the head's forward vector from the head position.
        /// </summary>
        private static void GetSpawnPositionAndRotation(out Vector3 position, out Quaternion rotation)
        {
            position = UI.Tablet.ImageSpawnpoint.position;
            rotation = UI.Tablet.ImageSpawnpoint.rotation;

            // Edge case for KBAM.
            Transform head = Avatars.Avatars.TryGetLocalBodyPart(Zensatra.Protocol.Proto.Avatar.BodyPart.Head).transform;

            if (DesktopPlatform.CurrentMode == DesktopPlatform.Mode.KBAM)
            {
                // Zeroing the x and z components of the head quaternion leaves only its y and w
                // parts, and the KBAM rotation is built from those.
                Quaternion headRot = head.rotation;
                headRot.x = 0;
                headRot.z = 0;
                position = head.position + head.forward * 1f;
                rotation = headRot;
            }
        }

        
    }
}
