/*
 * Shows a browser-based toolbar on a canvas. Start asks MediaManager to create a WebView, and the
 * callback sets up dragging, culling, input, keyboard handling and texture output, registers the
 * view with Messaging and loads an embedded JalnoRel page that carries the view's Id. The static
 * Create, SetVisibility, Show and Hide methods act through the single Instance. Visibility is
 * applied by enabling the canvas and raising VisibilityChange. A room change hides a visible
 * toolbar, and the next scene load shows it again.
 */
using System;
using Vuplex.WebView;
using Zensatra.Browser;
using Zensatra.JalnoRel.Components;
using Zensatra.Managers;
using Zensatra.Network.Handlers;
using UnityEngine;
using Zensatra.Media.Objects;


namespace Zensatra.JalnoRel.UI {
    public class Toolbar : ZensatraManager<Toolbar> {
        /// <summary>
        /// Set only when a room change hides a visible toolbar; cleared when the following scene
        /// load shows it again.
        /// </summary>
        private bool visibleBeforeSceneChange;
        private bool visible;
        /// <summary>
        /// Null until OnWebViewInitialized runs, because creation through MediaManager completes in
        /// a callback.
        /// </summary>
        private WebView toolbar;
        [SerializeField] private Vector2Int initialSize;
        [SerializeField] private Canvas canvas;
        [SerializeField] private RectTransform rectTransform;
        [SerializeField] private RawImageMaterialConsumer consumer;
        [SerializeField] private WebViewBlitSettings settings;

        /// <summary>
        /// Yields false while no instance exists, so callers can query it without creating one.
        /// </summary>
        public static bool Visible => Instance && Instance.visible;
        public static event Action<bool> VisibilityChange;

        private void Start() {
            MediaManager.Create<WebView>("Toolbar", OnWebViewInitialized,
                                         new WebView.InitParameters(initialSize, settings.Settings));
        }

        private void OnEnable() {
            LocalScene.AfterSceneLoaded += OnAfterSceneLoaded;
            RoomManager.BeforeRoomChange += OnBeforeRoomChange;
            // Expects toolbar to be set already, because the handler resizes it directly.
            Components.Toolbar.SizeChange += OnToolbarSizeChange;
        }

        private void OnDisable() {
            LocalScene.AfterSceneLoaded -= OnAfterSceneLoaded;
            RoomManager.BeforeRoomChange -= OnBeforeRoomChange;
            Components.Toolbar.SizeChange -= OnToolbarSizeChange;
        }
        
        private void OnWebViewInitialized(int mediaObjectId) {
            toolbar = MediaManager.GetMediaObject<WebView>(mediaObjectId);
            toolbar.SetDragMode(DragMode.DragWithinPage);
            toolbar.SetCullingCanvas(canvas);
            toolbar.SetInput(canvas, rectTransform);
            toolbar.SetRestoreOnTermination(true); // restore toolbar on browser restore
            toolbar.FocusedInputFieldChanged += OnFocusedInputFieldChanged;
            MediaManager.Subscribe(mediaObjectId, consumer);
            Messaging.RegisterMessageListener(toolbar);
            // Forwards every message raised on Messaging.SendMessage to this page.
            Messaging.SendMessage += OnMessagingSendMessage;
            var toolbarUrl = Messaging.MakeURLForEmbeddedJalnoRel("/", "ui=toolbar",
                "instance-id=" + toolbar.Id);
            toolbar.LoadUrl(toolbarUrl);
            // Using the same URL as the restore URL makes a restored view reload the toolbar page.
            toolbar.SetRestoreUrl(toolbarUrl);
        }
        private void OnMessagingSendMessage(string message) {
            toolbar.PostMessage(message);
        }

        private void OnBeforeRoomChange(RoomManager.Room room) {
            // A toolbar that is already hidden leaves the flag untouched, so it will not be shown
            // after the scene loads.
            if (visible) {
                visibleBeforeSceneChange = true;
                SetVisibilityInternal(false);
            }
        }

        private void OnAfterSceneLoaded() {
            // If other code showed the toolbar in between, nothing changes and the flag stays set.
            if (!visible && visibleBeforeSceneChange) {
                visibleBeforeSceneChange = false;
                SetVisibilityInternal(true);
            }
        }

        private void OnToolbarSizeChange(int width, int height) {
            toolbar.SetSize(width, height);
            // The same numbers size the web view and the rect, e.g. 800x60 gives sizeDelta (800,
            // 60).
            var size = new Vector2(width, height);
            rectTransform.sizeDelta = size;
        }

        private void OnFocusedInputFieldChanged(object sender, FocusedInputFieldChangedEventArgs e) {
            Debug.Log($"Toolbar::OnFocusedInputFieldChanged: {toolbar.Id}, {e.Type}");
            // Only a focused text field opens the keyboard; every other field type closes it.
            if (e.Type == FocusedInputFieldType.Text) {
                WebViewKeyboardManager.Open(toolbar, null);
            } else {
                WebViewKeyboardManager.Close(toolbar);
            }
        }

        private void SetVisibilityInternal(bool value) {
            Debug.Log($"Toolbar::SetVisibilityInternal: {value}");
            // Disabling the canvas hides the toolbar but keeps the web view alive. Listeners are
            // notified even when the value does not change.
            canvas.enabled = value;
            visible = value;
            VisibilityChange?.Invoke(value);
        }

        public static void Create() {
            // Repeated calls do nothing once an instance exists.
            if (Instance == null) {
                Debug.Log($"Toolbar::Init: Creating toolbar instance");
                CreateInstance();
            }
        }
        
        public static void SetVisibility(bool visible) {
            // Does nothing when no instance exists.
            if (Instance) {
                Instance.SetVisibilityInternal(visible);
            }
        }

        public static void Show() {
            SetVisibility(true);
        }
        
        public static void Hide() {
            SetVisibility(false);
        }
    }
}
