/*
 * Keeps a registry of media objects, which are prefab instances parented under this manager, and
 * at most one current presentation, and keeps that presentation in step with other session clients
 * over reliable messages. Each media object is registered by id together with a one-shot init
 * callback, and it reports back through its Initialize and Destroy events. A presentation starts
 * in one of two ways: locally, where StartPresentation builds it over an existing object and
 * broadcasts Start, or remotely, where a Start or Response message creates a source object whose
 * init callback builds the presentation and joins it. Local state changes go out as Update
 * messages, and incoming Updates and Stops are applied to the current presentation. Tearing a
 * presentation down also destroys its source object unless that source is controlled. The static
 * facade forwards to the singleton instance and does nothing, or returns a default, when no
 * instance exists.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Zensatra.Network;
using Zensatra.Interfaces;
using Zensatra.Media.Objects;
using Zensatra.Media.Presentation;

using PresentationType = Zensatra.Protocol.Proto.Presentation.Start.Types.Type;
using MediaType = Zensatra.Interfaces.MediaObjectType;
using StateType = Zensatra.Protocol.Proto.MediaObject.MediaObjectState.StateOneofCase;


namespace Zensatra.Managers
{
    /// <summary>
    /// The object and callback maps live on the singleton instance, but currentPresentation is
    /// static, so the static queries further down read it directly without checking Instance.
    /// </summary>
    [InstantiateOnStart]
    public class MediaManager : ZensatraManager<MediaManager>
    {
        #region Unity

        /// <summary>
        /// Listener registration waits until the session client reports ready. After each local
        /// scene load, the client asks the session for whatever presentation is running, and the
        /// answer comes back as a Response that OnResponseMessage handles.
        /// </summary>
        private void Start()
        {
            SessionClient.Instance.OnReady(RegisterNetworkListeners);

            Zensatra.Network.Handlers.LocalScene.AfterSceneLoaded += () =>
            {
                SessionClient.Instance.SendReliable(
                    Protocol.Message.Presentation.Request,
                    new Protocol.Proto.Presentation.Request()
                    {
                        ClientId = SessionClient.Instance.ClientId
                    }
                );
            };

        }

        /// <summary>
        /// The handler is attached only while the manager is enabled, so a disabled manager leaves
        /// presentations alone during scene loads.
        /// </summary>
        private void OnEnable()
        {
            SceneManager.StartSceneLoad += OnStartSceneLoad;
        }

        private void OnDisable()
        {
            SceneManager.StartSceneLoad -= OnStartSceneLoad;
        }

        /// <summary>
        /// Ends the current presentation locally without broadcasting Stop, so other clients keep
        /// theirs. The bool argument is ignored.
        /// </summary>
        private void OnStartSceneLoad(bool a)
        {
            Debug.Log("MediaManager::OnStartSceneLoad");

            if(currentPresentation != null)
                StopPresentationInternal(currentPresentation.GetId(), false);
        }

        #endregion


        #region Privates

        /// <summary>
        /// The callback is looked up and removed before it runs, so each one fires at most once.
        /// When none was registered, the error is logged, callback stays null, and the
        /// null-conditional invoke queued on the main thread does nothing.
        /// </summary>
        private void OnMediaObjectInitialize(int id)
        {
            Debug.Log($"MediaManager::OnMediaObjectIntialized: {id}");
            if (!initCallbacks.TryGetValue(id, out Action<int> callback))
                Debug.LogError($"MediaManager::OnMediaObjectInitialized: No init callback for {id}");

            initCallbacks.Remove(id);
            Dispatcher.RunOnMainThread(() => callback?.Invoke(id));
        }

        /// <summary>
        /// Only drops the registry entry. Remove on an id that is already gone returns false, so
        /// this event can safely follow DestroyInternal's own removal.
        /// </summary>
        private void OnMediaObjectDestroy(int id)
        {
            Debug.Log($"MediaManager::OnMediaObjectDestroyed: {id}");
            mediaObjects.Remove(id);
        }


        /// <summary>
        /// Attached to the current presentation in SetActivePresentation. A local state change is
        /// sent as a reliable Update only if it carries the current presentation's id and the
        /// client is connected; updates from any other presentation id are dropped.
        /// </summary>
        private void OnPresentationUpdate(string presentationId, Protocol.Proto.MediaObject.MediaObjectState state)
        {
            if (currentPresentation == null)
            {
                Debug.LogError($"MediaManager::OnPresentationUpdate: Active presentation not found!");
                return;
            }

            if (presentationId != currentPresentation.GetId())
            {
                Debug.LogWarning($"MediaManager::OnPresentationUpdate: Id mismatch {presentationId} (caller) != {currentPresentation.GetId()} (ActivePresentation)");
                return;
            }

            if (!SessionClient.Instance.IsConnected)
            {
                Debug.LogWarning($"MediaManager::OnPresentationUpdate: Not connected");
                return;
            }

            SessionClient.Instance.SendReliable(
                Protocol.Message.Presentation.Update,
                new Protocol.Proto.Presentation.Update()
                {
                    PresentationId = presentationId,
                    State = state
                }
            );
        }


        /// <summary>
        /// Each of the four presentation messages is routed to one handler below.
        /// </summary>
        private void RegisterNetworkListeners()
        {
            Debug.Log("MediaManager::RegisterNetworkListeners");
            SessionClient.Instance.ListenReliable<Protocol.Proto.Presentation.Start>(Protocol.Message.Presentation.Start, OnStartMessage);
            SessionClient.Instance.ListenReliable<Protocol.Proto.Presentation.Update>(Protocol.Message.Presentation.Update, OnUpdateMessage);
            SessionClient.Instance.ListenReliable<Protocol.Proto.Presentation.Stop>(Protocol.Message.Presentation.Stop, OnStopMessage);
            SessionClient.Instance.ListenReliable<Protocol.Proto.Presentation.Response>(Protocol.Message.Presentation.Response, OnResponseMessage);
        }


        /// <summary>
        /// The existing presentation is kept and only updated when it can be reused, its type
        /// equals the incoming type, and its source is not controlled. In every other case,
        /// including a missing source object, it is torn down locally without sending Stop, and a
        /// new source object is created for the incoming one.
        /// </summary>
        private void OnStartMessage(Protocol.Proto.Presentation.Start start)
        {
            Debug.Log($"MediaManager::OnStartMessage: {start}");

            if (currentPresentation != null) 
            {
                // Check if we can reuse current presentation
                if (mediaObjects.TryGetValue(currentPresentation.GetSourceMediaId(), out IMediaObject currentSource))
                {
                    if (!currentPresentation.CanReuse())
                    {
                        Debug.Log($"MediaManager::OnStartMessage: Can't reuse type {currentPresentation.GetType()} presentation.");
                    }
                    else if (currentPresentation.GetPresentationType() != start.Type)
                    {
                        Debug.Log($"MediaManager::OnStartMessage: Presentations are incompatible {currentSource.GetType()} != {start.Type}, can't reuse.");
                    }
                    else if (currentSource.IsControlled())
                    {
                        // Presentation source is experiment controlled unit, we can't reuse
                        Debug.Log($"MediaManager::OnStartMessage: Current source is controlled, can't reuse.");
                    }
                    else
                    {
                        Debug.Log("MediaManager::OnStartMessage: New presentation compatible with current presentation, reusing.");
                        currentPresentation.UpdatePresentation(start.State);
                        return;
                    }
                }
                else
                {
                    Debug.LogError($"MediaManager::OnStartMessage: Presentation {currentPresentation.GetId()} source {currentPresentation.GetSourceMediaId()} not found!");
                }

                StopAndRemoveActivePresentation();
            }

            // For PresentationType.None, and for unknown types, prefab is null and no source is
            // created.
            var prefab = GetPresentationSourceObjectPrefab(start.Type, out var mediaObjectInitParams);
            if (prefab == null)
            {
                Debug.LogWarning($"MediaManager::OnStartMessage: No source prefab for presentation type {start.Type}");
                return;
            }
            // The object is named after the type, so a Video start yields an object named "Video".
            var objectName = start.Type.ToString();

            // The presentation is built only once the new object raises Initialize. The closure
            // carries the sender's presentation id, client id and state, and the new object's id
            // becomes the source id.
            CreateMediaObjectInternal(
                objectName,
                prefab,
                id => OnPresentationSourceInitialized(start.Type, start.PresentationId, start.ClientId, id, start.State),
                mediaObjectInitParams
            );
        }

        /// <summary>
        /// No id comparison is made here: the state is applied to whatever presentation is current.
        /// With none active, the warning is logged and the null-conditional call does nothing.
        /// </summary>
        private void OnUpdateMessage(Protocol.Proto.Presentation.Update update)
        {
            if (currentPresentation == null)
            {
                Debug.LogWarning($"MediaManager::OnUpdateMessage: Active presentation not found!");
            }

            currentPresentation?.UpdatePresentation(update.State);
        }

        /// <summary>
        /// The message's own id is not used. Passing the current id means the id check in
        /// StopPresentationInternal always matches, and false means no Stop is echoed back.
        /// </summary>
        private void OnStopMessage(Protocol.Proto.Presentation.Stop stop)
        {
            Debug.Log($"MediaManager::OnStopMessage: {stop}");

            if (currentPresentation == null)
            {
                Debug.LogError($"MediaManager::StopPresentationMessage: Active presentation not found!");
                return;
            }

            StopPresentationInternal(currentPresentation.GetId(), false);
        }

        /// <summary>
        /// Reply to the Request sent after a scene load. Replies for other client ids are ignored,
        /// as is any reply that arrives once a presentation is already active. Otherwise the
        /// embedded Start is handled exactly like a received Start message.
        /// </summary>
        private void OnResponseMessage(Protocol.Proto.Presentation.Response response)
        {
            Debug.Log($"MediaManager::OnResponseMessage: {response}");
            if (response.ClientId != SessionClient.Instance.ClientId)
                return;

            if (PresentationActive)
            {
                Debug.LogWarning($"MediaManager::OnResponseMessage: Another presentation already active, ignoring reponse message as it might be out-of-date!");
                return;
            }

            OnStartMessage(response.Start);
        }


        /// <summary>
        /// Init callback for a source created by OnStartMessage. If another presentation became
        /// current while this source was loading, the source is destroyed because nothing
        /// references it. Otherwise the presentation is built and joins using the sender's state,
        /// and it becomes current only if the join succeeds.
        /// </summary>
        private void OnPresentationSourceInitialized(PresentationType type, string presentationId, uint sourceClientId, int sourceMediaId, Protocol.Proto.MediaObject.MediaObjectState sourceState)
        {
            Debug.Log($"MediaManager::OnPresentationSourceInitialized: PresentationType {type}, PresentationId {presentationId}, SourceClientId {sourceClientId}, SourceMediaId {sourceMediaId}, SourceState {sourceState}");
            if (!mediaObjects.TryGetValue(sourceMediaId, out IMediaObject presentationSource))
            {
                Debug.LogError($"MediaManager::OnPresentationSourceInitialized: MediaObject {sourceMediaId} not found!");
                return;
            }

            if (currentPresentation != null)
            {
                Debug.LogError($"MediaManager::OnPresentationSourceInitialized: Another presentation already active, destroying {sourceMediaId}!");
                DestroyInternal(sourceMediaId); // This mediaObject is not part of any presentation!
                return;
            }

            // Only DesktopView, WebView, TextureStream, TextureProxyStream and Video get a source
            // prefab, and each of those five has a case in CreatePresentationObject, so the result
            // here is not null.
            var presentationObject = CreatePresentationObject(type, presentationId, sourceClientId, presentationSource);
            if (presentationObject.JoinPresentation(sourceState))
            {
                SetActivePresentation(presentationObject);
            }
            else
            {
                Debug.LogError($"MediaManager::OnPresentationSourceInitialized: {presentationId} failed to start presentation");
            }
        }



        /// <summary>
        /// T is matched by exact type against three serialized prefabs, so a subclass of those
        /// classes finds no prefab and only logs an error.
        /// </summary>
        private void CreateMediaObjectInternal<T>(string name, Action<int> initCallback, object initParameters = null) where T : BaseMediaObject
        {
            var type = typeof(T);

            var prefab = GetMediaObjectPrefab(type);
            if (prefab == null)
            {
                Debug.LogError($"MediaManager::CreateMediaObjectInternal: Failed to create {type} MediaObject!");
                return;
            }

            CreateMediaObjectInternal(name, prefab, initCallback, initParameters);
        }

        /// <summary>
        /// The instance becomes a child of this manager, and both lifecycle events are attached
        /// before it is registered. Both maps are keyed by GetId(), so the id must be available
        /// right after instantiation, and Dictionary.Add throws if either map already holds that
        /// id.
        /// </summary>
        private void CreateMediaObjectInternal(string name, BaseMediaObject prefab, Action<int> initCallback, object initParameters = null)
        {
            IMediaObject mediaObject = Instantiate(prefab, transform);
            mediaObject.SetName(name);
            mediaObject.SetInitParameters(initParameters);
            mediaObject.Initialize += OnMediaObjectInitialize;
            mediaObject.Destroy += OnMediaObjectDestroy;
            
            mediaObjects.Add(mediaObject.GetId(), mediaObject);
            initCallbacks.Add(mediaObject.GetId(), initCallback);
        }

        /// <summary>
        /// Returns the first registered object of type T in dictionary enumeration order, which is
        /// not a defined order, or null when none matches.
        /// </summary>
        private T GetFirstMediaObjectOrDefaultInternal<T>() where T : BaseMediaObject
        {
            foreach (var m in mediaObjects)
            {
                if (m.Value is T target && target != null)
                    return target;
            }

            return default;
        }


        /// <summary>
        /// A null entry and an unknown id both return 0. Presentations are removed from the map
        /// when they stop, so after a stop the id resolves to 0, and the Subscribe and Unsubscribe
        /// overloads pass that 0 on as an object id.
        /// </summary>
        private int GetPresentationSourceIdInternal(string presentationId)
        {
            Debug.Log("GetPresentationSourceIdInternal: " + presentationId);
            if (presentations.TryGetValue(presentationId, out IMediaPresentation presentation))
            {
                if (presentation == null)
                    return 0;

                return presentation.GetSourceMediaId();
            }

            Debug.LogError($"MediaManager::GetPresentationSourceIdInternal: Presentation {presentationId} not found!");
            return 0;
        }

        /// <summary>
        /// An unknown id is logged by GetMediaObjectInternal and nothing else happens.
        /// </summary>
        private void DestroyInternal(int id)
        {
            if (GetMediaObjectInternal(id, out IMediaObject mediaObject))
            {
                DestroyInternal(mediaObject);
            }
        }

        /// <summary>
        /// The source of the current presentation is never destroyed here.
        /// StopAndRemoveActivePresentation clears currentPresentation before calling in, which is
        /// what lets its source through. The object is removed from the registry before
        /// DestroyObject, so any Destroy event it raises finds nothing left to remove.
        /// </summary>
        private void DestroyInternal(IMediaObject mediaObject)
        {
            if (mediaObject == null)
            {
                Debug.LogError($"MediaManager::DestroyInternal: MediaObject not found!");
                return;
            }

            int id = mediaObject.GetId();
            Debug.Log($"MediaManager::DestroyInternal: {id}");

            if(IsPresenting(id))
            {
                Debug.Log($"MediaManager::DestroyInternal: MediaObject {id} is presenting, ignoring destroy!");
                return;
            }

            if (!mediaObjects.Remove(id))
            {
                Debug.LogError($"MediaManager::DestroyInternal: MediaObject {id} not found!");
                return;
            }

            mediaObject.DestroyObject();
        }


        /// <summary>
        /// Attaches a texture consumer to a registered object; the audio overload below does the
        /// same for audio. An unknown id is only logged.
        /// </summary>
        private void SubscribeInternal(int id, ITextureConsumer consumer)
        {
            if(GetMediaObjectInternal(id, out var mediaObject))
            {
                mediaObject.AddTextureConsumer(consumer);
            }
            else
            {
                Debug.LogError($"MediaManager::SubscribeInternal: MediaObject {id} not found!");
            }
        }

        private void SubscribeInternal(int id, IAudioConsumer consumer)
        {
            if (GetMediaObjectInternal(id, out var mediaObject))
            {
                mediaObject.AddAudioConsumer(consumer);
            }
            else
            {
                Debug.LogError($"MediaManager::SubscribeInternal: MediaObject {id} not found!");
            }
        }


        /// <summary>
        /// The removals mirror the two Subscribe overloads above; an unknown id is only logged.
        /// </summary>
        private void UnsubscribeInternal(int id, ITextureConsumer consumer)
        {
            if (GetMediaObjectInternal(id, out var mediaObject))
            {
                mediaObject.RemoveTextureConsumer(consumer);
            }
            else
            {
                Debug.LogError($"MediaManager::SubscribeInternal: MediaObject {id} not found!");
            }
        }

        private void UnsubscribeInternal(int id, IAudioConsumer consumer)
        {
            if (GetMediaObjectInternal(id, out var mediaObject))
            {
                mediaObject.RemoveAudioConsumer(consumer);
            }
            else
            {
                Debug.LogError($"MediaManager::SubscribeInternal: MediaObject {id} not found!");
            }
        }

        /// <summary>
        /// Any current presentation is stopped first without a Stop message, and this happens even
        /// if sourceId then turns out to be unknown. If sourceId is the current presentation's
        /// uncontrolled source, that stop destroys the object and the lookup below fails.
        /// </summary>
        private void StartPresentationInternal(int sourceId, PresentationType presentationType)
        {
            Debug.Log($"MediaManager::StartPresentationInternal: {sourceId}");
            if(currentPresentation != null)
                StopPresentationInternal(currentPresentation.GetId(), false);

            if (!mediaObjects.TryGetValue(sourceId, out IMediaObject presentationSource))
            {
                Debug.LogError($"MediaManager::StartPresentationInternal: MediaObject {sourceId} not found!");
                return;
            }

            // Locally started presentations get a random GUID string as id, while remote ones keep
            // the sender's id.
            string presentationId = Guid.NewGuid().ToString();
            uint sourceClientId = SessionClient.Instance.ClientId;

            var presentationObject = CreatePresentationObject(presentationType, presentationId, sourceClientId, presentationSource);
            // Null here means an unknown type while connected. When disconnected, every type gets
            // a LocalOnlyPresentation, so this check does not trigger.
            if (presentationObject == null)
            {
                Debug.LogError($"MediaManager::StartPresentationInternal: Failed to create {presentationType} presentation!");
                return;
            }
            // The presentation becomes current only when StartPresentation succeeds, and the state
            // it reports is what other clients receive in Start.
            if (presentationObject.StartPresentation(out var sourceState))
            {
                SetActivePresentation(presentationObject);

                // While disconnected no Start goes out, so the presentation stays visible only on
                // this client.
                if (SessionClient.Instance.IsConnected) // Notify other clients
                {
                    var start = new Protocol.Proto.Presentation.Start()
                    {
                        PresentationId = presentationId,

                        ClientId = SessionClient.Instance.ClientId,
                        Type = presentationType,
                        Persistent = presentationObject.IsPersistent(),

                        State = sourceState
                    };

                    Debug.Log($"MediaManager::StartPresentationInternal: Sending Start {start}");
                    SessionClient.Instance.SendReliable(Protocol.Message.Presentation.Start, start);
                }
            }
            else
            {
                Debug.LogError($"MediaManager::StartPresentationInternal: Failed to start presentation!");
            }
        }


        /// <summary>
        /// Ends the presentation only when presentationId matches the current one. A Stop is
        /// broadcast only when sendStopMessage is true, which is the public StopPresentation path,
        /// and the client is connected. Remote stops, scene loads and replacements all pass false.
        /// </summary>
        private void StopPresentationInternal(string presentationId, bool sendStopMessage)
        {
            Debug.Log($"MediaManager::StopPresentationInternal: {presentationId}");

            if (currentPresentation == null)
            {
                Debug.LogError($"MediaManager::StopPresentationInternal: No active presentation");
                return;
            }

            if (currentPresentation.GetId() != presentationId)
            {
                Debug.LogError($"MediaManager::StopPresentationInternal: Id mismatch! Current presentation {currentPresentation.GetId()} != {presentationId}");
                return;
            }

            // Notify other clients that presentation was stopped
            if (SessionClient.Instance.IsConnected & sendStopMessage)
            {
                SessionClient.Instance.SendReliable(
                    Protocol.Message.Presentation.Stop,
                    new Protocol.Proto.Presentation.Stop()
                    {
                        PresentationId = presentationId
                    }
                );
            }

            StopAndRemoveActivePresentation();
        }

        /// <summary>
        /// Registers the presentation by id, makes it current, and attaches to its updates so local
        /// changes are sent out, then raises PresentationStart. presentations.Add throws if the id
        /// is already present.
        /// </summary>
        private void SetActivePresentation(IMediaPresentation presentation)
        {
            string presentationId = presentation.GetId();

            presentations.Add(presentationId, presentation);
            currentPresentation = presentation;
            currentPresentation.PresentationUpdate += OnPresentationUpdate;

            PresentationStart?.Invoke(presentationId);
        }


        #region Helpers
        /// <summary>
        /// currentPresentation must not be null, because GetId is called on it unconditionally;
        /// each caller in this class checks this first. If the id is not in the map, the method
        /// returns early and currentPresentation stays set.
        /// </summary>
        private void StopAndRemoveActivePresentation()
        {
            string pId = currentPresentation.GetId();
            int sourceId = currentPresentation.GetSourceMediaId();
            if(!presentations.TryGetValue(pId, out IMediaPresentation p))
            {
                Debug.LogError($"StopAndRemoveActivePresentation: Presentation {pId} not found!");
                return;
            }

            Debug.Log($"MediaManager::StopAndRemoveActivePresentation: {pId}, source {sourceId}");
            currentPresentation = null; // Important to destroy or clean as refer currentPresentation, as mediaObject.destroy results calling backt to here!
            p.PresentationUpdate -= OnPresentationUpdate;
            // The presentation's own StopPresentation runs before PresentationStop is raised, and
            // the map entry is removed afterwards, so GetPresentationSourceId still resolves it
            // inside a PresentationStop handler.
            p.StopPresentation();
            PresentationStop?.Invoke(pId);
            presentations.Remove(pId);


            // The source object is destroyed only while it is still registered and not controlled;
            // controlled sources stay in the registry after the presentation ends.
            if (mediaObjects.TryGetValue(sourceId, out IMediaObject mediaObject))
            {
                // Destroy presentation source mediaObject if source is not network controlled unit
                if (mediaObject == null)
                {
                    Debug.LogError($"MediaManager::StopAndRemoveActivePresentation: Source {sourceId} not found");
                    return;
                }

                if (mediaObject.IsControlled())
                {
                    Debug.Log($"MediaManager::StopAndRemoveActivePresentation: Source {sourceId} is controller, ignoring destroy!");
                    return;
                }

                DestroyInternal(mediaObject);
            }
            else
            {
                Debug.LogError($"MediaManager::StopAndRemoveActivePresentation: Source {sourceId} not found");
            }
        }

        /// <summary>
        /// All four view and stream types share the web view prefab and Video uses the video player
        /// prefab. None and unknown types return null. initParameters is always null.
        /// </summary>
        private BaseMediaObject GetPresentationSourceObjectPrefab(PresentationType type, out object initParameters)
        {
            initParameters = null;
            switch (type)
            {
                case PresentationType.DesktopView:
                case PresentationType.WebView:
                case PresentationType.TextureStream:
                case PresentationType.TextureProxyStream:
                    return webViewPrefab;
                case PresentationType.Video:
                    return videoPlayerPrefab;
                case PresentationType.None: //Local only presentation
                    return null;

                default:
                    Debug.LogError($"MediaManager::GetPresentationSourceObjectPrefab: Unknown presentation type {type}");
                    return null;
            }
        }

        /// <summary>
        /// A disconnected client gets a LocalOnlyPresentation for any type, None included. A
        /// connected client gets the class for the type. Only WebView also receives the type and a
        /// true flag, and None falls to the default branch and returns null.
        /// </summary>
        private IMediaPresentation CreatePresentationObject(PresentationType type, string id, uint sourceClientId, IMediaObject sourceMediaObject)
        {
            if (!SessionClient.Instance.IsConnected)
                return new LocalOnlyPresentation(id, type, sourceClientId, sourceMediaObject);

            switch (type)
            {
                case PresentationType.DesktopView:
                    return new Media.Presentation.DesktopView(id, sourceClientId, sourceMediaObject);

                case PresentationType.Video:
                    return new Media.Presentation.VideoPlayer(id, sourceClientId, sourceMediaObject);

                case PresentationType.WebView:
                    return new Media.Presentation.WebView(id, sourceClientId, sourceMediaObject, type, true);

                case PresentationType.TextureStream:
                    return new TextureStream(id, sourceClientId, sourceMediaObject);

                case PresentationType.TextureProxyStream:
                    return new MediaProxyTextureStream(id, sourceClientId, sourceMediaObject);

                // An unknown type returns null.
                default:
                    Debug.LogError($"MediaManager::CreatePresentationObject: Unknown presentation type {type}");
                    break;
            }

            return null;
        }

        /// <summary>
        /// Exact Type equality, so only these three classes resolve. The desktop view prefab is
        /// reachable only through this path, never through incoming presentations.
        /// </summary>
        private BaseMediaObject GetMediaObjectPrefab(Type type)
        {
            if (type == webViewType) return webViewPrefab;
            if (type == videoPlayerType) return videoPlayerPrefab;
            if (type == desktopViewType) return desktopViewPrefab;

            Debug.LogError($"MediaManager::GetMediaObjectPrefab: Unknown type {type}!");
            return null;
        }

        /// <summary>
        /// Logging variant that returns whether the id was found; TryGetValue already leaves
        /// mediaObject null when the id is missing.
        /// </summary>
        private bool GetMediaObjectInternal(int id, out IMediaObject mediaObject)
        {
            mediaObject = null;
            if (!mediaObjects.TryGetValue(id, out mediaObject))
            {
                Debug.LogError($"MediaManager::GetMediaObjectInternal: MediaObject not found for {id}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Silent variant that returns null for an unknown id, so GetMediaObject&lt;T&gt; reports a
        /// missing object as a type mismatch.
        /// </summary>
        private IMediaObject GetMediaObjectInternal(int id)
        {
            mediaObjects.TryGetValue(id, out var mediaObject);
            return mediaObject;
        }

        /// <summary>
        /// True only for matching pairs, Web objects with Web state and Video objects with Video
        /// state; every other object type yields false.
        /// </summary>
        private static bool IsCompatiblePresentation(MediaObjectType mediaObjectType, StateType stateType)
        {
            switch (mediaObjectType)
            {
                case MediaObjectType.Web: return stateType == StateType.Web;
                case MediaObjectType.Video: return stateType == StateType.Video;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Video and WebView presentations accept control from clients other than their source,
        /// which CanCurrentPresentationBeControlled relies on.
        /// </summary>
        private static bool SupportExternalControl(PresentationType type)
        {
            switch (type)
            {
                case PresentationType.Video:
                case PresentationType.WebView:
                return true;

                default: return false;
            }
        }

        #endregion

        #endregion




        #region Statics

        /// <summary>
        /// Each static entry point below checks Instance first and does nothing, or returns a
        /// default, when no manager exists.
        /// </summary>
        public static void Create<T>(string name, Action<int> initCallback, object initParameters = null) where T : BaseMediaObject
        {
            if (Instance)
                Instance.CreateMediaObjectInternal<T>(name, initCallback, initParameters);
        }

        public static void Destroy(int objectId)
        {
            if (Instance)
                Instance.DestroyInternal(objectId);
        }


        /// <summary>
        /// Returns null and logs an error when the object is missing or is of another type. Without
        /// an instance it returns null without logging.
        /// </summary>
        public static T GetMediaObject<T>(int objectId) where T : BaseMediaObject
        {
            if (Instance)
            {
                var mediaObject = Instance.GetMediaObjectInternal(objectId);
                if (mediaObject is T target)
                {
                    return target;
                }
                else
                    Debug.LogError($"Media object {objectId} is not an instance of the requested type!");
            }

                
            return default;
        }

        public static T GetFirstMediaObjectOrDefault<T>() where T : BaseMediaObject
        {
            if (Instance)
                return Instance.GetFirstMediaObjectOrDefaultInternal<T>();

            return default;
        }


        /// <summary>
        /// 0 serves as the not-found value both when there is no instance and when the presentation
        /// is unknown.
        /// </summary>
        public static int GetPresentationSourceId(string presentationId)
        {
            if (Instance)
                return Instance.GetPresentationSourceIdInternal(presentationId);
            else
                return 0;
        }


        public static void Subscribe(int objectId, ITextureConsumer consumer)
        {
            if (Instance)
                Instance.SubscribeInternal(objectId, consumer);
        }


        public static void Subscribe(int objectId, IAudioConsumer consumer)
        {
            if (Instance)
                Instance.SubscribeInternal(objectId, consumer);
        }

        public static void Subscribe(int objectId, ITextureConsumer textureConsumer, IAudioConsumer audioConsumer)
        {
            if (Instance)
            {
                Instance.SubscribeInternal(objectId, textureConsumer);
                Instance.SubscribeInternal(objectId, audioConsumer);
            }
        }

        /// <summary>
        /// The presentation is first resolved to its source object id. An unknown presentation
        /// resolves to 0, which then reaches the id-based Subscribe as an ordinary object id.
        /// </summary>
        public static void Subscribe(string presentationId, ITextureConsumer textureConsumer, IAudioConsumer audioConsumer)
        {
            if (Instance)
            {
                Subscribe(GetPresentationSourceId(presentationId), textureConsumer, audioConsumer);
            }
        }


        public static void Unsubscribe(int objectId, ITextureConsumer consumer)
        {
            if (Instance)
                Instance.UnsubscribeInternal(objectId, consumer);
        }


        public static void Unsubscribe(int objectId, IAudioConsumer consumer)
        {
            if (Instance)
                Instance.UnsubscribeInternal(objectId, consumer);
        }

        /// <summary>
        /// As with Subscribe, an unknown presentation id becomes object id 0 before the removal.
        /// </summary>
        public static void Unsubscribe(string presentationId, ITextureConsumer consumer)
        {
            if (Instance)
            {
                Unsubscribe(GetPresentationSourceId(presentationId), consumer);
            }
        }

        public static void Unsubscribe(string presentationId, IAudioConsumer consumer)
        {
            if (Instance)
            {
                Unsubscribe(GetPresentationSourceId(presentationId), consumer);
            }
        }

        public static void Unsubscribe(int objectId, ITextureConsumer textureConsumer, IAudioConsumer audioConsumer)
        {
            if (Instance)
            {
                Instance.UnsubscribeInternal(objectId, textureConsumer);
                Instance.UnsubscribeInternal(objectId, audioConsumer);
            }
        }

        public static void Unsubscribe(string presentationId, ITextureConsumer textureConsumer, IAudioConsumer audioConsumer)
        {
            if (Instance)
            {
                Unsubscribe(GetPresentationSourceId(presentationId), textureConsumer, audioConsumer);
            }
        }


        /// <summary>
        /// Builds a presentation over an existing media object owned by this client and, when
        /// connected, tells the other clients about it.
        /// </summary>
        public static void StartPresentation(int sourceId, PresentationType presentationType)
        {
            if (Instance)
                Instance.StartPresentationInternal(sourceId, presentationType);
        }

        /// <summary>
        /// Public stops always ask for a Stop broadcast; internal stops do not.
        /// </summary>
        public static void StopPresentation(string presentationId)
        {
            if (Instance)
                Instance.StopPresentationInternal(presentationId, true);
        }

        /// <summary>
        /// Reads the static currentPresentation, so it works without an instance and is true only
        /// for the current presentation's source object.
        /// </summary>
        public static bool IsPresenting(int mediaObjectId)
        {
            if (currentPresentation == null)
                return false;

            return currentPresentation.GetSourceMediaId() == mediaObjectId;
        }

        public static bool PresentationActive => currentPresentation != null;

        public static event Action<string> PresentationStart;
        public static event Action<string> PresentationStop;

        /// <summary>
        /// Goes through StopPresentation, so a Stop is broadcast when connected.
        /// </summary>
        public static void StopCurrentPresentation()
        {
            if (currentPresentation != null)
            {
                StopPresentation(currentPresentation.GetId());
            }
        }

        public static string GetCurrentPresentationId()
        {
            if (currentPresentation == null)
                return null;

            return currentPresentation.GetId();
        }

        /// <summary>
        /// True when this client started the current presentation. Because of short-circuiting,
        /// SessionClient.Instance is read only when a presentation is current.
        /// </summary>
        public static bool IsCurrentPresentationSource()
        {
            return currentPresentation != null && currentPresentation.GetSourceClientId() == SessionClient.Instance.ClientId;
        }

        /// <summary>
        /// Returns None when no presentation is current.
        /// </summary>
        public static PresentationType GetCurrentPresentationType() 
        {
            if (currentPresentation != null)
                return currentPresentation.GetPresentationType();

            return PresentationType.None;
        }

        /// <summary>
        /// A Video presentation started by another client can be controlled here, while a
        /// DesktopView presentation can be controlled only on its source client.
        /// </summary>
        public static bool CanCurrentPresentationBeControlled()
        {
            if (PresentationActive)
            {
                if (IsCurrentPresentationSource() || SupportExternalControl(GetCurrentPresentationType()))
                    return true;
            }

            return false;
        }
        #endregion


        #region Privates

        /// <summary>
        /// Compared by exact equality in GetMediaObjectPrefab to map Create&lt;T&gt; onto a prefab.
        /// </summary>
        private static readonly Type webViewType = typeof(Media.Objects.WebView);
        private static readonly Type videoPlayerType = typeof(Media.Objects.VideoPlayer);
        private static readonly Type desktopViewType = typeof(Media.Objects.DesktopView);


        /// <summary>
        /// One-shot init callbacks keyed by media object id, added at creation and removed in
        /// OnMediaObjectInitialize.
        /// </summary>
        private Dictionary<int, Action<int>> initCallbacks = new Dictionary<int, Action<int>>();
        /// <summary>
        /// Media objects this manager created, keyed by id. Entries leave in DestroyInternal or
        /// through the object's Destroy event.
        /// </summary>
        private Dictionary<int, IMediaObject> mediaObjects = new Dictionary<int, IMediaObject>();

        /// <summary>
        /// Entries are added only in SetActivePresentation and removed in
        /// StopAndRemoveActivePresentation, so lookups resolve only the current presentation.
        /// </summary>
        private Dictionary<string, IMediaPresentation> presentations = new Dictionary<string, IMediaPresentation>();

       
        /// <summary>
        /// The web view prefab also hosts DesktopView, TextureStream and TextureProxyStream sources
        /// for presentations received from other clients.
        /// </summary>
        [SerializeField]private Media.Objects.WebView webViewPrefab;
        [SerializeField]private Media.Objects.VideoPlayer videoPlayerPrefab;
        [SerializeField]private Media.Objects.DesktopView desktopViewPrefab;

        /// <summary>
        /// Static so that the static queries can read it without an instance. Null means no
        /// presentation is active.
        /// </summary>
        private static IMediaPresentation currentPresentation;

        #endregion
    }


}
