/*
 * Shows a clock page in a web view owned by the media manager. Start asks MediaManager to create
 * the web view. Once it exists, the callback wires it to the canvas for culling and input,
 * subscribes the image consumer, joins it to messaging and loads an embedded page URL built from
 * initialPath and this component's instance id. Messages sent through Messaging are forwarded to
 * the page, and a "Clock.Close" message whose value equals this instance id destroys the
 * GameObject.
 */
using System;
using Zensatra.JalnoRel;
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Media.Objects;
using UnityEngine;
using Vuplex.WebView;

using Messaging = Zensatra.JalnoRel.Messaging;

namespace Zensatra.UI
{
    public class ClockDisplay : MonoBehaviour, IHandleObjectSpawnArgs
    {
        private const string closeInstanceTopic = "Clock.Close";

        /// <summary>
        /// Replaced by spawn args through HandleObjectSpawnArgs. It is read only when the web view
        /// finishes initializing, so args arriving after that have no effect.
        /// </summary>
        private string initialPath = "/";
        private string instanceId;


        private WebView clock;
        [SerializeField]
        private Vector2Int initialSize;

        [SerializeField]
        private Canvas canvas;
        [SerializeField]
        private RectTransform rectTransform;

        [SerializeField]
        private RawImageMaterialConsumer consumer;

        private void Start()
        {
            MediaManager.Create<WebView>("Clock3D", OnClockInitialized, new WebView.InitParameters(initialSize));
        }

        private void OnEnable()
        {
            Messaging.AddListener(closeInstanceTopic, Close);
        }

        private void OnDisable()
        {
            Messaging.RemoveListener(closeInstanceTopic, Close);
        }

        private void OnDestroy()
        {
            // The clock's web view lives under the media manager, so it is released here with its
            // messaging.
            Messaging.SendMessage -= OnMessagingSendMessage;
            // clock stays null if creation never completed or the lookup failed, so there is
            // nothing further to release.
            if (clock == null)
                return;
            Messaging.UnregisterMessageListener(clock);
            MediaManager.Unsubscribe(clock.Id, consumer);
            MediaManager.Destroy(clock.Id);
        }

        private void OnClockInitialized(int mediaObjectId)
        {
            clock = MediaManager.GetMediaObject<WebView>(mediaObjectId);

            if (clock == null)
            {
                Debug.LogError(string.Format("ClockDisplay::OnClockInitialized: WebView not found {0}", mediaObjectId));
                return;
            }

            clock.SetDragMode(DragMode.Disabled);
            clock.SetCullingCanvas(canvas);
            clock.SetInput(canvas, rectTransform);
            MediaManager.Subscribe(mediaObjectId, consumer);
            Messaging.RegisterMessageListener(clock);
            Messaging.SendMessage += OnMessagingSendMessage;
            string newUrl = Messaging.MakeURLForEmbeddedJalnoRel(initialPath, new[]
            {
                "ui=clock",
                "instance-id=" + GetInstanceID().ToString()
            });

            clock.LoadUrl(newUrl);
        }

        private void OnMessagingSendMessage(string message)
        {
            clock.PostMessage(message);
        }

        private void Close(string message)
        {
            Debug.Log("ClockDisplay::Close: " + message);
            var msg = JsonUtility.FromJson<IntMessage>(message);
            // Compares against the same instance id placed in the page URL, so other clock
            // displays ignore the message.
            if(GetInstanceID() == msg.value)
            {
                Destroy(gameObject);
            }
        }

        void IHandleObjectSpawnArgs.HandleObjectSpawnArgs(string args)
        {
            initialPath = args;
        }
    }
}
