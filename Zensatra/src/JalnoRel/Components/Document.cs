/*
 * Opens, moves, closes and refreshes document views in response to string-topic messages. Every
 * registered view is kept in a dictionary keyed by its ControlId. Views add and remove themselves
 * through the static Register and Unregister wrappers, and each handler that takes an instanceId
 * looks the view up there, so a message for an unregistered id is dropped. Refreshes reach a view
 * by posting a JSON refresh message into its WebView; a locally requested refresh is also sent to
 * the session as UpdateDocument, which OnUpdateDocumentMessage handles on receipt. Presentation
 * start and stop events resend the sharing state of each view, and Start empties the web view
 * download cache before listening to the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zensatra.JalnoRel.UI;
using Zensatra.Managers;
using Zensatra.Media.Objects;
using Zensatra.Network;
using Zensatra.Objects;
using Zensatra.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace Zensatra.JalnoRel.Components
{
    public class Document : ZensatraManager<Document>
    {
        /// <summary>
        /// Topics from here to RefreshRequestTopic are received: each is bound to a handler in
        /// OnEnable and unbound in OnDisable.
        /// </summary>
        private const string OpenViewTopic = "Document.OpenView";
        private const string CloseViewTopic = "Document.Close";
        private const string HideContentTopic = "Document.HideContent";
        private const string ShowContentTopic = "Document.ShowContent";
        private const string SetPresentationActiveTopic = "Document.SetPresentationActive";
        private const string ImportTopic = "Document.Import";
        private const string StateRequestTopic = "Document.StateRequest";
        private const string RefreshRequestTopic = "Document.RefreshRequest";
        
        /// <summary>
        /// Topics from here down are only sent: SetState and the two import topics through
        /// Messaging.Send, and the refresh topic as JSON posted into WebViews.
        /// </summary>
        private const string SetStateTopic = "Document.SetState";
        private const string ImportStartTopic = "Document.ImportStart";
        private const string ImportCompleteTopic = "Document.ImportComplete";
        private const string RefreshTopic = "Document.Refresh";
        
        [SerializeField] private UI.Document documentViewPrefab;
        [SerializeField] private ImageAsset imageAssetPrefab;

        /// <summary>
        /// Keyed by ControlId. The instanceId strings in incoming messages are parsed to int and
        /// matched against these keys, while content lookups scan the values instead.
        /// </summary>
        private readonly Dictionary<int, UI.Document> instances = new Dictionary<int, UI.Document>();

        private void Start()
        {
            Debug.Log("Document::Start: Clearing Vuplex temp file cache");
            
            // split Unity temp folder path into segments separated by '/' or '\'
            var userPath = UnityEngine.Application.temporaryCachePath.Split('/', '\\');

            // get windows user profile path (ex. "C:\Users\<user>\")
            var path = Environment.GetEnvironmentVariable("userprofile");
            // Starting at index 3 skips the segments that the user profile path already covers.
            // For a cache path of C:/Users/<user>/AppData/Local/<company>/<product>, segments 0 to
            // 2 are C:, Users and <user>, so only AppData onward is appended to the profile path.
            for (var i = 3; i < userPath.Length; ++i)
            {
                // skip down to known folder <user>\AppData\Local\<company>\<product>\Cache
                path = Path.Combine(path, userPath[i]);
            }
            
            // Vuplex download cache folder, subfolder of Unity temp folder
            var webCache = Path.Combine(path, "Vuplex.WebView", "downloads");
            // Creating the folder when it is absent lets GetFiles below run without a
            // DirectoryNotFoundException on a first launch.
            if (!Directory.Exists(webCache))
            {
                Directory.CreateDirectory(webCache);
            }

            Debug.Log($"Document::Start: Clearing {webCache}");
            
            // cache is flat folder with no subfolders
            var directoryInfo = new DirectoryInfo(webCache);
            var fileInfos = directoryInfo.GetFiles();
            // Deletes only files at the top level, because the cache has no subfolders. A locked
            // file is logged and left in place.
            foreach (var fileInfo in fileInfos)
            {
                try
                {
                    fileInfo.Delete();
                }
                catch (IOException e)
                {
                    Debug.LogWarning($"Document::Start: Could not delete {fileInfo.FullName}: {e.Message}");
                }
            }
            
            Debug.Log($"Document::Start: {webCache} cleared!");

            // The UpdateDocument listener is registered only once the session client reports
            // ready, not in OnEnable.
            SessionClient.Instance.OnReady(RegisterSessionListeners, true);
        }

        private void OnEnable()
        {
            // process OpenView messages from renderers
            Messaging.AddListener(OpenViewTopic, OpenView);
            Messaging.AddListener(CloseViewTopic, CloseView);
            Messaging.AddListener(HideContentTopic, HideContent);
            Messaging.AddListener(ShowContentTopic, ShowContent);
            Messaging.AddListener(SetPresentationActiveTopic, SetPresentationActive);
            Messaging.AddListener(ImportTopic, Import);
            Messaging.AddListener(StateRequestTopic, StateRequest);
            Messaging.AddListener(RefreshRequestTopic, RefreshRequest);

            // Start and stop share one handler, because it rebuilds each view's state from
            // MediaManager and not from the event.
            MediaManager.PresentationStart += OnPresentationEvent;
            MediaManager.PresentationStop += OnPresentationEvent;
        }

        private void OnDisable()
        {
            Messaging.RemoveListener(OpenViewTopic, OpenView);
            Messaging.RemoveListener(CloseViewTopic, CloseView);
            Messaging.RemoveListener(HideContentTopic, HideContent);
            Messaging.RemoveListener(ShowContentTopic, ShowContent);
            Messaging.RemoveListener(SetPresentationActiveTopic, SetPresentationActive);
            Messaging.RemoveListener(ImportTopic, Import);
            Messaging.RemoveListener(StateRequestTopic, StateRequest);
            Messaging.RemoveListener(RefreshRequestTopic, RefreshRequest);

            MediaManager.PresentationStart -= OnPresentationEvent;
            MediaManager.PresentationStop -= OnPresentationEvent;
        }

        /// <summary>
        /// Creates a new view from the prefab at the spawn point and hands it the ids, type and
        /// sharing flag from the JSON. Unlike the static OpenView, it does not look for an existing
        /// view.
        /// </summary>
        private void OpenView(string message)
        {
            Debug.Log($"Document::OpenView: {message}");
            var data = JsonConvert.DeserializeObject<OpenViewMessage>(message);
            GetSpawnPositionAndRotation(out var position, out var rotation);
            Instantiate(documentViewPrefab, position, rotation).Initialize(data.inventoryItemId, data.objectId, data.sessionId, data.documentType, data.sharing);
        }

        /// <summary>
        /// CloseView, HideContent, ShowContent and StateRequest share one shape: parse instanceId,
        /// look up the view, and silently ignore unknown ids.
        /// </summary>
        private void CloseView(string message)
        {
            Debug.Log($"Document::Close: {message}");
            if (TryGetControl(message, out var document))
            {
                document.Close();
            }
        }

        private void HideContent(string message)
        {
            Debug.Log($"Document::HideContent: {message}");
            if (TryGetControl(message, out var document))
            {
                document.HideContent();
            }
        }

        private void ShowContent(string message)
        {
            Debug.Log($"Document::ShowContent: {message}");
            if (TryGetControl(message, out var document))
            {
                document.ShowContent();
            }
        }

        private void StateRequest(string message)
        {
            Debug.Log($"Document::StateRequest: {message}");
            if (TryGetControl(message, out var document))
            {
                SetState(document);
            }
        }
        
        /// <summary>
        /// Refreshes only the content WebView locally. When connected, it then sends UpdateDocument
        /// with the view's session and object ids, which are matched against views in
        /// OnUpdateDocumentMessage.
        /// </summary>
        private void RefreshRequest(string message)
        {
            Debug.Log($"Document::RefreshRequest: {message}");
            if (TryGetControl(message, out var document))
            {
                var refreshMessage = new Message<SimpleMessage> { topic = RefreshTopic, args = new SimpleMessage { instanceId = document.ContentId.ToString() } };
                var text = JsonConvert.SerializeObject(refreshMessage);
                RefreshDocumentWebView(document.Content);

                if (SessionClient.Instance.IsConnected)
                {
                    SessionClient.Instance.SendReliable(Protocol.Message.MediaObject.UpdateDocument, new Protocol.Proto.MediaObject.UpdateDocument
                    {
                        SessionId = document.SessionId,
                        ObjectId = document.ObjectId
                    });
                }
            }
            else
            {
                Debug.LogError($"Document::RefreshRequest: Document not found! {message}");
            }
        }
        
        /// <summary>
        /// The documentId argument is ignored. Every view gets its state resent, so a view whose
        /// content stopped presenting also has its sharing flag set to false.
        /// </summary>
        private void OnPresentationEvent(string documentId)
        {
            foreach (var item in instances)
            {
                SetState(item.Value);
            }
        }

        private void RegisterSessionListeners()
        {
            SessionClient.Instance.ListenReliable<Protocol.Proto.MediaObject.UpdateDocument>(Protocol.Message.MediaObject.UpdateDocument, OnUpdateDocumentMessage);
        }

        /// <summary>
        /// Only the first view whose SessionId and ObjectId both match is refreshed, in both its
        /// control and content WebViews. With no matching view, the document may still be shown as
        /// the current WebView presentation; that WebView is refreshed only if its URL parses and
        /// carries the same ids. Every other case is logged as an error.
        /// </summary>
        private void OnUpdateDocumentMessage(Protocol.Proto.MediaObject.UpdateDocument message)
        {
            Debug.Log($"Document::OnUpdateDocumentMessage: sessionId {message.SessionId}, objectId {message.ObjectId}");
            foreach (var i in instances)
            {
                if (i.Value.SessionId == message.SessionId && i.Value.ObjectId == message.ObjectId)
                {
                    RefreshDocumentWebView(i.Value.Control);
                    RefreshDocumentWebView(i.Value.Content);
                    return;
                }
            }

            // if we are presenting a refreshed document as content, update the WebView
            if (MediaManager.GetCurrentPresentationType() == Protocol.Proto.Presentation.Start.Types.Type.WebView)
            {
                var presentationId = MediaManager.GetCurrentPresentationId();
                var sourceId = MediaManager.GetPresentationSourceId(presentationId);
                var webView = MediaManager.GetMediaObject<WebView>(sourceId);
                if (webView == null)
                {
                    Debug.LogError($"Document::OnUpdateDocumentMessage: Document presentation {presentationId} WebView not found!");
                    return;
                }
                
                // The first and last outputs of ParseUrl are discarded; only the session and
                // object ids taken from the presented URL are compared.
                if (!UI.Document.ParseUrl(webView.Url, out _, out var sessionId, out var objectId, out _))
                {
                    Debug.LogError($"Document::OnUpdateDocumentMessage: Failed to parse presentation url {webView.Url}");
                    return;
                }
                
                if (sessionId != message.SessionId || objectId != message.ObjectId)
                {
                    Debug.LogError($"Document::OnUpdateDocumentMessage: Parameter mismatch sessionId {sessionId} != {message.SessionId} || objectId {objectId} != {message.ObjectId})");
                    return;
                }
                
                RefreshDocumentWebView(webView);
                return;
            }
            
            Debug.LogError($"Document::OnUpdateDocumentMessage: Document not found (sessionId {message.SessionId}, objectId {message.ObjectId})");
        }

        /// <summary>
        /// When active is true, a WebView presentation of the view's content is always started.
        /// When it is false, the current presentation is stopped only if it is this view's content,
        /// so another document's presentation is left running. An unknown instanceId does nothing,
        /// while a non-numeric one makes int.Parse throw.
        /// </summary>
        private void SetPresentationActive(string message)
        {
            Debug.Log($"Document::SetPresentationActive: {message}");
            var data = JsonConvert.DeserializeObject<PresentationMessage>(message);
            if (instances.TryGetValue(int.Parse(data.instanceId), out var document))
            {
                if (data.active)
                {
                    MediaManager.StartPresentation(document.ContentId, Protocol.Proto.Presentation.Start.Types.Type.WebView);
                    return;
                }
                
                if (MediaManager.IsPresenting(document.ContentId))
                {
                    MediaManager.StopCurrentPresentation();
                    return;
                }
                
                Debug.Log("Document::SetPresentationActive: Current document mismatch!");
            }
        }

        /// <summary>
        /// The image spawns at the position the view reports for documents. ImportStart is sent
        /// before the coroutine starts, and ImportComplete is sent from both the success and the
        /// error callback, so the control view gets a completion either way.
        /// </summary>
        private void Import(string message)
        {
            Debug.Log($"Document::ImportImage: {message}");
            var data = JsonConvert.DeserializeObject<ImportMessage>(message);
            if (!instances.TryGetValue(int.Parse(data.instanceId), out var document))
            {
                Debug.LogError($"Document::Import: Instance {data.instanceId} not found!");
                return;
            }
            
            document.GetDocumentSpawnPositionAndRotation(out var position, out var rotation);
            SendImportStart(document.ControlId);
            // The callbacks capture the view found at import time and read its ControlId when they
            // run.
            StartCoroutine(ImageImporter.ImportImageAsync(data.teamId, imageAssetPrefab, position, rotation, data.url,
                asset =>
                {
                    SendImportComplete(document.ControlId);
                },
                (error) =>
                {
                    Debug.LogError(error);
                    SendImportComplete(document.ControlId);
                }));
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if a view with the same ControlId is already
        /// registered. Unregistering an unknown id does nothing.
        /// </summary>
        private void RegisterInternal(UI.Document document)
        {
            Debug.Log($"Document::RegisterInternal: {document}");
            instances.Add(document.ControlId, document);
        }

        private void UnregisterInternal(UI.Document document)
        {
            Debug.Log($"Document::UnregisterInternal: {document}");
            instances.Remove(document.ControlId);
        }

        /// <summary>
        /// Reuses the view already attached to this content by moving it to the spawn point. Only
        /// when none exists is a new view created and attached to the content.
        /// </summary>
        private void OpenViewInternal(int contentId)
        {
            Debug.Log($"Presentation:OpenControlViewInternal: {contentId}");
            GetSpawnPositionAndRotation(out var position, out var rotation);
            if (TryGetContent(contentId, out var document))
            {
                document.transform.SetPositionAndRotation(position, rotation);
            }
            else
            {
                document = Instantiate(documentViewPrefab, position, rotation);
                document.AttachToContent(contentId);
            }
        }

        /// <summary>
        /// Wraps the WebView's own Id as instanceId in a Refresh topic message and posts the JSON
        /// into the page.
        /// </summary>
        private void RefreshDocumentWebView(WebView webView)
        {
            var refreshMessage = new Message<SimpleMessage> { topic = RefreshTopic, args = new SimpleMessage { instanceId = webView.Id.ToString() } };
            var text = JsonConvert.SerializeObject(refreshMessage);
            webView.PostMessage(text);
        }
        
        /// <summary>
        /// Reads instanceId from the JSON message; int.Parse throws when it is not numeric.
        /// </summary>
        private bool TryGetControl(string message, out UI.Document document)
        {
            document = default;
            return instances?.TryGetValue(GetInstanceId(message), out document) == true;
        }
        
        /// <summary>
        /// Linear scan by ContentId that skips null entries with an error log. When it returns
        /// false, document holds the last value scanned, so callers use it only on true.
        /// </summary>
        private bool TryGetContent(int contentId, out UI.Document document)
        {
            document = default;
            foreach (var pair in instances)
            {
                document = pair.Value;
                if (document == null)
                {
                    Debug.LogError($"Document::TryGetContent: Null instance found!");
                }
                else if (document.ContentId == contentId)
                {
                    return true;
                }
            }
            
            return false;
        }

        private static int GetInstanceId(string message)
        {
            var data = JsonConvert.DeserializeObject<SimpleMessage>(message);
            return int.Parse(data.instanceId);
        }

        /// <summary>
        /// sharing is true only while MediaManager is presenting this view's content id. The
        /// message is addressed by ControlId.
        /// </summary>
        private static void SetState(UI.Document document)
        {
            var instanceId = document.ControlId;
            var presenting = MediaManager.IsPresenting(document.ContentId);
            var message = new Message<DocumentStateMessage>
            {
                topic = SetStateTopic,
                args = new DocumentStateMessage
                {
                    instanceId = document.ControlId.ToString(),
                    sharing = presenting
                }
            };

            Debug.Log($"Document::SendState: {instanceId}, sharing {presenting}");
            Messaging.Send(message);
        }
        
        private static void SendImportStart(int instanceId)
        {
            SendSimpleMessage(ImportStartTopic, instanceId);
        }
        
        private static void SendImportComplete(int instanceId)
        {
            SendSimpleMessage(ImportCompleteTopic, instanceId);
        }
        
        private static void SendSimpleMessage(string topic, int instanceId)
        {
            Messaging.Send(new Message<SimpleMessage>
            {
                topic = topic,
                args = new SimpleMessage
                {
                    instanceId = instanceId.ToString()
                }
            });
        }

        /// <summary>
        /// Defaults to the tablet's image spawn point. In desktop KBAM mode it is replaced by a
        /// point one unit in front of the local avatar root, with the root rotation's x and z
        /// components set to zero; for example, a root at (2,0,5) with forward (0,0,1) gives
        /// (2,0,6).
        /// </summary>
        private static void GetSpawnPositionAndRotation(out Vector3 position, out Quaternion rotation)
        {
            position = JalnoRel.UI.Tablet.ImageSpawnpoint.position;
            rotation = JalnoRel.UI.Tablet.ImageSpawnpoint.rotation;
            
            var root = Avatars.Avatars.TryGetLocalBodyPart(Protocol.Proto.Avatar.BodyPart.Root).transform;
            if (Platforms.DesktopPlatform.CurrentMode == Platforms.DesktopPlatform.Mode.KBAM)
            {
                var rot = root.rotation;
                rot.x = 0;
                rot.z = 0;
            
                position = root.position + root.forward * 1;
                rotation = rot;
            }
        }
        
        /// <summary>
        /// The static entry points forward to Instance and do nothing when it is missing or
        /// destroyed, because the Unity object bool check fails in both cases.
        /// </summary>
        public static void Register(UI.Document document)
        {
            if (Instance)
            {
                Instance.RegisterInternal(document);
            }
        }
        
        public static void Unregister(UI.Document document)
        {
            if (Instance)
            {
                Instance.UnregisterInternal(document);
            }
        }

        public static void OpenView(int contentId)
        {
            if (Instance)
            {
                Instance.OpenViewInternal(contentId);
            }
        }
        
        /// <summary>
        /// The payload structs are deserialized with Newtonsoft, so their field names must match
        /// the JSON keys of the incoming messages.
        /// </summary>
        private struct OpenViewMessage
        {
            public string inventoryItemId;
            public string objectId;
            public string sessionId;
            public UI.Document.DocumentType documentType;
            public bool sharing;
        }

        private struct ImportMessage
        {
            public string instanceId;
            public string teamId;
            public string url;
        }

        private struct PresentationMessage
        {
            public string instanceId;
            public bool active;
        }

        /// <summary>
        /// Shared by every message that only addresses a view. instanceId is a string holding the
        /// int ControlId.
        /// </summary>
        private struct SimpleMessage
        {
            public string instanceId;
        }
        
        private struct DocumentStateMessage
        {
            public string instanceId;
            public bool sharing;
        }
    }
}
