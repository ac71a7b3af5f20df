/*
 * Builds a document window from two web views: one shows the document content, and a second,
 * input-enabled one shows its controls. Initialize stores the item, object and session ids and
 * asks MediaManager to create both views. Each creation callback configures its own view,
 * subscribes its texture consumer and loads a JalnoRel URL carrying those ids. AttachToContent
 * instead adopts an existing content view, recovers the ids from its URL with ParseUrl, and then
 * creates the control view or reloads its URL. Close undoes the registrations, destroys both views
 * and then destroys the GameObject.
 */
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Media.Objects;
using Zensatra.Protocol.Proto.Presentation;
using System;
using System.Collections.Specialized;
using System.Web;
using UnityEngine;
using Vuplex.WebView;
using static Zensatra.Managers.WebViewKeyboardManager;

namespace Zensatra.JalnoRel.UI
{
    public class Document : MonoBehaviour
    {
        /// <summary>
        /// Values travel as integers in the content URL and are read back by ParseUrl; Error is -1,
        /// so Image is 0 and PDF is 1.
        /// </summary>
        public enum DocumentType
        {
            Error = -1,

            Image,
            PDF,
        }

        // Url parameters
        private const string inventoryItemIdParam = "inventoryItemId";
        /// <summary>
        /// Query parameter names are shared by the URL builders and ParseUrl, so a URL built by
        /// LoadContentUrl can be parsed back by AttachToContent.
        /// </summary>
        private const string documentTypeParam = "documentType";
        private const string SessionIdParam = "sessionId";
        private const string ObjectIdParam = "objectId";

        /// <summary>
        /// Initial pixel sizes are passed to WebView.InitParameters when the content and control
        /// views are created.
        /// </summary>
        [SerializeField]
        private Vector2Int contentSize = new Vector2Int(1366, 864);
        [SerializeField]
        private Vector2Int controlSize = new Vector2Int(1366, 1024);

        /// <summary>
        /// When set, presentation of the content view starts on its first finished page load, and
        /// then the flag is cleared.
        /// </summary>
        private bool presentAfterInit = false;

        /// <summary>
        /// These are set by Initialize or recovered from the content URL in AttachToContent; a
        /// non-empty objectId marks the document as already initialized.
        /// </summary>
        private string inventoryItemId = null;
        private string objectId = null;
        private string sessionId = null;
        private DocumentType documentType = DocumentType.Error;

        // Control
        [SerializeField]
        Canvas canvas = null;
        [SerializeField]
        Transform documentSpawnTransform = null; // The transform representing the point the document manager should use to spawn new documents 
        [SerializeField]
        Transform keyboardPivot = null;

        /// <summary>
        /// Assigned in OnContentWebViewInitialized or AttachToContent and null until then, which
        /// Close and ContentId check for.
        /// </summary>
        WebView content = null;
        [SerializeField]
        RawImageMaterialConsumer contentConsumer = null;
        [SerializeField]
        RectTransform contentRectTransform = null;

        /// <summary>
        /// Assigned in OnControlWebViewInitialized and null until the control view exists.
        /// </summary>
        WebView control = null;
        [SerializeField]
        RawImageMaterialConsumer controlConsumer = null;
        [SerializeField]
        RectTransform controlRectTransform = null;

        /// <summary>
        /// Returns 0 and logs an error while the content view has not been created or attached yet.
        /// </summary>
        public int ContentId
        {
            get
            {
                if (content == null)
                {
                    Debug.LogError($"Document::ContentId: Content not found!");
                    return 0;
                }

                return content.Id;
            }
        }

        /// <summary>
        /// Uses the same fallback as ContentId: 0 with an error log while the control view is
        /// missing.
        /// </summary>
        public int ControlId
        {
            get
            {
                if (control == null)
                {
                    Debug.LogError($"Document::ControlId: Control not found!");
                        return 0;
                }

                return control.Id;
            }
        }

        public string SessionId => sessionId;
        public string ObjectId => objectId;
        public WebView Control => control;
        public WebView Content => content;

        #region Initialization

        //----------------------------------------------------------------------
        //  Control
        //----------------------------------------------------------------------

        private void OnControlWebViewInitialized(int controlId)
        {
            Debug.Log($"Document::OnControlWebViewInitialized: instanceId {gameObject.GetInstanceID()}, controlId {controlId}");

            // Marks the view as controlled, limits dragging to moving the canvas and turns on
            // restore on termination, which pairs with the SetRestoreUrl call in LoadControlUrl.
            control = MediaManager.GetMediaObject<WebView>(controlId);
            control.SetControl(true);
            control.SetDragMode(DragMode.OnlyMoveCanvas);
            control.SetRestoreOnTermination(true);
            control.Terminated += OnControlTerminated;

            // Passing controlRectTransform gives the control view canvas input, unlike the content
            // view; the document registers with the components list only once the control view
            // exists.
            RegisterWebViewListeners(control, canvas, controlConsumer, controlRectTransform);
            JalnoRel.Components.Document.Register(this);

            // Every message sent through Messaging is forwarded to the control view by
            // OnMessagingSendControlMessage; Close removes both registrations.
            Messaging.RegisterMessageListener(control);
            Messaging.SendMessage += OnMessagingSendControlMessage;

            // The URL includes control.Id, so it can only be built after the view has been
            // retrieved above.
            LoadControlUrl();
        }

        private void OnMessagingSendControlMessage(string message)
        {
            control.PostMessage(message);
        }

        private void OnControlInputFieldChanged(object sender, FocusedInputFieldChangedEventArgs e)
        {
            Debug.Log($"Document::OnContentInputFieldChanged: {control.Id}, {e.Type}");

            // A focused text field opens the keyboard anchored at keyboardPivot, and any other
            // field type closes it.
            if (e.Type == FocusedInputFieldType.Text)
            {
                WebViewKeyboardManager.Open(control, keyboardPivot);
            }
            else
            {
                WebViewKeyboardManager.Close(control);
            }
        }

        private void OnControlTerminated()
        {
            Debug.Log($"Document::OnControlTerminated");
            // Both views share one termination path, which stops the current presentation only if
            // the content view is the one being presented.
            OnWebViewTerminated();
        }

        //----------------------------------------------------------------------
        //  Content
        //----------------------------------------------------------------------

        private void OnContentWebViewInitialized(int contentId)
        {
            Debug.Log($"Document::OnContentWebViewInitialized: instanceId {gameObject.GetInstanceID()}, contentId {contentId}");

            // Configured like the control view, plus a load progress listener that drives
            // presentAfterInit.
            content = MediaManager.GetMediaObject<WebView>(contentId);
            content.SetControl(true);
            content.SetDragMode(DragMode.OnlyMoveCanvas);
            content.SetRestoreOnTermination(true);
            content.Terminated += OnContentTerminated;
            content.LoadProgressChanged += OnContentLoadProgressChanged;

            // No RectTransform is passed, so the content view is only displayed and gets no canvas
            // input.
            RegisterWebViewListeners(content, canvas, contentConsumer);

            LoadContentUrl();
        }

        private void OnContentLoadProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Only a Finished load triggers this, and clearing presentAfterInit afterwards means
            // later loads do not start the presentation again.
            if ((e.Type == ProgressChangeType.Finished) && presentAfterInit)
            {
                Debug.Log($"Document::OnContentWebViewInitialized: instanceId {gameObject.GetInstanceID()} starting presentation");
                MediaManager.StartPresentation(content.Id, Start.Types.Type.WebView);
                presentAfterInit = false;
            }
        }

        private void OnContentTerminated()
        {
            Debug.Log($"Document::OnContentTerminated");
            OnWebViewTerminated();
        }

        //----------------------------------------------------------------------
        //  Common
        //  ---------------------------------------------------------------------
        private void OnWebViewTerminated()
        {
            // Only the content id is checked, because OnContentLoadProgressChanged starts the
            // presentation with content.Id.
            if (MediaManager.IsPresenting(content.Id))
            {
                MediaManager.StopCurrentPresentation();
            }
        }

        private void LoadControlUrl()
        {
            // Builds the embedded JalnoRel URL with document-controls=true and the control's own
            // id as instance-id; the same string is stored as the restore URL.
            string suffix = Messaging.MakeURLForEmbeddedJalnoRel("/",
                                                               "ui=document",
                                                               "document-controls=true",
                                                               $"instance-id={control.Id}",
                                                               $"{ObjectIdParam}={objectId}",
                                                               $"{SessionIdParam}={sessionId}",
                                                               $"{inventoryItemIdParam}={inventoryItemId}");
            control.LoadUrl(suffix);
            control.SetRestoreUrl(suffix);
        }

        private void LoadContentUrl()
        {
            // The content URL carries all four parameters that ParseUrl requires, with
            // documentType as its integer value (PDF becomes documentType=1), so AttachToContent
            // can later recover them from content.Url.
            string suffix = Messaging.MakeURLForEmbeddedJalnoRel("/",
                                                               "ui=document",
                                                               $"instance-id={content.Id}",
                                                               $"{ObjectIdParam}={objectId}",
                                                               $"{SessionIdParam}={sessionId}",
                                                               $"{inventoryItemIdParam}={inventoryItemId}",
                                                               $"{documentTypeParam}={(int)documentType}");
            content.LoadUrl(suffix);
            content.SetRestoreUrl(suffix);
        }

        public void Initialize(string inventoryItemId, string objectId, string sessionId, DocumentType documentType, bool presentAfterInit)
        {
            // The guard keys on objectId alone, so it only blocks repeat calls after a non-empty
            // objectId has been stored.
            if (!string.IsNullOrEmpty(this.objectId))
            {
                Debug.LogError($"Document::Initialize: ObjectId already set, ignoring initialization call!");
                return;
            }

            Debug.Log($"Document::Initialize: inventoryItemId {inventoryItemId}, objectId {objectId}, sessionId {sessionId}, presentAfterInit {presentAfterInit}");

            // The fields are stored before the Create calls because both initialization callbacks
            // read them when building their URLs.
            this.inventoryItemId = inventoryItemId;
            this.objectId = objectId;
            this.sessionId = sessionId;
            this.documentType = documentType;
            this.presentAfterInit = presentAfterInit;

            // These are two independent creations; each callback configures and loads only its own
            // view.
            MediaManager.Create<WebView>("Document Control", OnControlWebViewInitialized,
                                         new WebView.InitParameters(controlSize));
            MediaManager.Create<WebView>("Document Content", OnContentWebViewInitialized,
                                         new WebView.InitParameters(contentSize));
        }

        public void AttachToContent(int contentId)
        {
            Debug.Log($"Document::AttachContent: {contentId}");

            // Adopts an already existing content view instead of creating one.
            content = MediaManager.GetMediaObject<WebView>(contentId);

            if (content == null)
            {
                Debug.LogError($"Document::AttachContent: WebView {contentId} not found!");
                return;
            }

            content.SetControl(true);
            content.SetDragMode(DragMode.OnlyMoveCanvas);
            RegisterWebViewListeners(content, canvas, contentConsumer);

            // The ids and type come from the content view's current URL, which must contain the
            // parameters LoadContentUrl writes; on failure the view stays registered but no
            // control view is created or reloaded.
            if (!ParseUrl(content.Url, out inventoryItemId, out sessionId, out objectId, out documentType))
            {
                Debug.LogError($"Document::AttachToContent: Parsing content url failed!");
                return;
            }

            // An existing control view only needs its URL rebuilt with the newly parsed ids;
            // otherwise it is created and loads that URL in its callback.
            if (control == null)
            {
                MediaManager.Create<WebView>("Document Control", OnControlWebViewInitialized, new WebView.InitParameters(controlSize));
            }
            else
            {
                LoadControlUrl();
            }
        }
        #endregion

        #region Presentation

        public void HideContent()
        {
            // Only disables the consumer's display target; the content view keeps running and
            // stays subscribed.
            contentConsumer.SetTargetEnabled(false);
        }

        public void ShowContent()
        {
            contentConsumer.SetTargetEnabled(true);
        }

        #endregion

        #region Destroy

        /// <summary>
        /// Destroy method needs to reverse everything done in the OnWebViewInitialized
        /// </summary>
        public void Close()
        {
            // Either view may not exist yet when closing before both initialization callbacks ran,
            // so each view is cleaned up only if present.
            Debug.Log($"Document::Close: {gameObject.GetInstanceID()}");

            // The keyboard opened for the control view is closed before that view is destroyed
            // below.
            if (control != null)
            {
                WebViewKeyboardManager.Close(control);
            }

            // Cleanup Control dependencies
            if (control != null)
            {
                Messaging.UnregisterMessageListener(control);
            }
            // Removing a handler that was never added has no effect, so this line runs even when
            // the control callback never fired.
            Messaging.SendMessage -= OnMessagingSendControlMessage;
            JalnoRel.Components.Document.Unregister(this);

            // Cleanup content dependencies
            if (content != null)
            {
                content.SetControl(false);
                UnregisterWebViewListeners(content, contentConsumer);
                content.LoadProgressChanged -= OnContentLoadProgressChanged;
            }

            // Cleanup Control dependencies
            if (control != null)
            {
                control.SetControl(false);
                UnregisterWebViewListeners(control, controlConsumer);
            }

            // Post destroy web views
            if (content != null)
            {
                // Views are destroyed only after all listeners and subscriptions have been
                // removed, and the GameObject is destroyed last.
                MediaManager.Destroy(content.Id);
            }
            if (control != null)
            {
                MediaManager.Destroy(control.Id);
            }

            // Destroy component
            Destroy(gameObject);
        }

        public void GetDocumentSpawnPositionAndRotation(out Vector3 position, out Quaternion rotation)
        {
            // The spawn transform, when assigned, gives the pose for new documents; otherwise this
            // component's own transform is used and a warning is logged.
            if (documentSpawnTransform != null)
            {
                position = documentSpawnTransform.position;
                rotation = documentSpawnTransform.rotation;
                return;
            }

            Debug.LogWarning($"Document::GetDocumentSpawnPositionAndRotation: Document spawn pivot not found! Using document transforms, which causes visual artifacts.");

            position = transform.position;
            rotation = transform.rotation;
        }
        #endregion

        #region Util
        /// <summary>
        /// Common listeners for content and control
        /// </summary>
        private void RegisterWebViewListeners(WebView webView,
                                              Canvas canvas,
                                              ITextureConsumer consumer,
                                              RectTransform rect = null)
        {
            // The consumer receives the view's texture; SetInput is wired only when a
            // RectTransform is given, which this class does only for the control view.
            MediaManager.Subscribe(webView.Id, consumer);
            webView.SetCullingCanvas(canvas);
            if (rect != null)
            {
                webView.SetInput(canvas, rect);
            }
            // Both views route focus changes to OnControlInputFieldChanged.
            webView.FocusedInputFieldChanged += OnControlInputFieldChanged;
        }

        private void UnregisterWebViewListeners(WebView webView, ITextureConsumer consumer)
        {
            // Reverses RegisterWebViewListeners; input is cleared unconditionally, including for
            // the content view, which never had input set.
            MediaManager.Unsubscribe(webView.Id, consumer);
            webView.SetCullingCanvas(null);
            webView.SetInput(null, null);
            webView.FocusedInputFieldChanged -= OnControlInputFieldChanged;
        }
        #endregion

        #region Static Util
        public static bool ParseUrl(string url, out string inventoryItemId, out string sessionId, out string objectId, out DocumentType documentType)
        {
            inventoryItemId = null;
            sessionId = null;
            objectId = null;
            documentType = DocumentType.Error;

            // Parameters are read from the collection returned by HttpUtility.ParseQueryString;
            // the lookups stop at the first missing or empty value, leaving the later outputs
            // null.
            var query = HttpUtility.ParseQueryString(url);

            if (!TryGetParameter(query, inventoryItemIdParam, out inventoryItemId))
            {
                return false;
            }

            if (!TryGetParameter(query, SessionIdParam, out sessionId))
            {
                return false;
            }

            if (!TryGetParameter(query, ObjectIdParam, out objectId))
            {
                return false;
            }

            if (!TryGetParameter(query, documentTypeParam, out string documentTypeString))
            {
                return false;
            }

            // documentType must parse as an integer and is then cast directly, so "0" gives Image
            // and "1" gives PDF; a non-numeric value returns false with the other outputs already
            // filled.
            if(int.TryParse(documentTypeString, out int documentTypeInt))
            {
                documentType = (DocumentType)documentTypeInt;
                return true;
            }

            return false;
        }

        public static bool TryGetParameter(NameValueCollection collection, string parameter, out string value)
        {
            // NameValueCollection.Get returns null for a missing key; an empty value is treated
            // the same way, logged and reported as false.
            value = collection.Get(parameter);

            if (!string.IsNullOrEmpty(value))
            {
                return true;
            }

            Debug.LogError($"Document::TryGetParameter: Parameter {parameter} not found!");
            return false;
        }
        #endregion
    }
}
