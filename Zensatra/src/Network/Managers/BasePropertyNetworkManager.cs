/*
 * Keeps one network-synced property in step across session clients for components tracked by
 * network instance id. Subclasses supply the three message names, the two delegates and the id and
 * data extractors. A dictionary is rebuilt empty before each scene load. Registering a component
 * adds it to that dictionary once its identity is ready, then sends a request with its current
 * data. A response addressed to this client is applied a frame later. Updates from the session are
 * applied to any tracked object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Google.Protobuf;

using Zensatra.MessageQueue;
using Zensatra.Managers;
using Zensatra.Network.Handlers;

namespace Zensatra.Network.Managers {
    [InstantiateOnStart]
    public abstract class BasePropertyNetworkManager<ManagerType, NetworkComponentType, BaseComponentType, MessageType> : ZensatraManager<ManagerType> where ManagerType : Component where NetworkComponentType : MonoBehaviour where BaseComponentType : MonoBehaviour where MessageType : IMessage<MessageType>, new() {
        /// <summary>
        /// Subclasses assign these three names. Their values are read when Awake's session-ready
        /// callback registers listeners, and again on each send.
        /// </summary>
        protected MessageName<MessageType> requestMessageName;
        protected MessageName<MessageType> responseMessageName;
        protected MessageName<MessageType> updateMessageName;
        protected delegate void UpdatePropertyDelegate(BaseComponentType component, MessageType message);
        /// <summary>
        /// Copies a message's data onto a component. It is used for both broadcast updates and
        /// request responses.
        /// </summary>
        protected UpdatePropertyDelegate updateProperty;
        protected delegate void SubscribeToPropertyChangeDelegate(BaseComponentType component, bool subscribe);
        /// <summary>
        /// Called with true to start reacting to local changes of the property, and with false on
        /// unregister to stop.
        /// </summary>
        protected SubscribeToPropertyChangeDelegate subscribeToPropertyChange;

        /// <summary>
        /// Recasts the shared singleton to this generic base so the static members can reach its
        /// private fields and delegates.
        /// </summary>
        new private static BasePropertyNetworkManager<ManagerType, NetworkComponentType, BaseComponentType, MessageType> Instance => ZensatraManager<ManagerType>.Instance as BasePropertyNetworkManager<ManagerType, NetworkComponentType, BaseComponentType, MessageType>;
        new private static BasePropertyNetworkManager<ManagerType, NetworkComponentType, BaseComponentType, MessageType> WeakInstance => ZensatraManager<ManagerType>.WeakInstance as BasePropertyNetworkManager<ManagerType, NetworkComponentType, BaseComponentType, MessageType>;

        /// <summary>
        /// Maps NetworkIdentity.InstanceId to the local component. It stays null until the first
        /// scene load.
        /// </summary>
        private Dictionary<uint, BaseComponentType> objects;

        abstract protected uint GetClientId (MessageType message);
        abstract protected uint GetInstanceId (MessageType message);
        abstract protected MessageType GetCurrentData (BaseComponentType obj);

        protected override void Awake () {
            base.Awake();

            // Clears registrations before each scene load by replacing the dictionary.
            LocalScene.BeforeSceneLoaded += Initialize;

            SessionClient.Instance.OnReady(() => {
                SessionClient.Instance.ListenReliable<MessageType>(updateMessageName, PropertyUpdate);
                SessionClient.Instance.ListenReliable<MessageType>(responseMessageName, PropertyResponse);
            }, true);
        }
        
        /// <summary>
        /// Responses whose client id is not this session's client are ignored. So are responses for
        /// instance ids not in the dictionary.
        /// </summary>
        void PropertyResponse (MessageType payload) {
            uint clientId = GetClientId(payload);

            if (SessionClient.Instance.ClientId == clientId) {
                uint instanceId = GetInstanceId(payload);

                if (objects.TryGetValue(instanceId, out BaseComponentType component)) {                    
                    NetworkLoadCoroutineManager.StartLoadCoroutine(LoadEnumerator(component, payload));
                }
            }
        }

        void PropertyUpdate (MessageType update) {
            // Updates that arrive before the first scene load has created the dictionary are
            // dropped.
            if (objects == null) return;
            uint instanceId = GetInstanceId(update);
            
            if (objects.TryGetValue(instanceId, out BaseComponentType component)) {
                updateProperty(component, update);
            }
        }

        void Initialize () {
            objects = new Dictionary<uint, BaseComponentType>();
        }
    
        IEnumerator LoadEnumerator (BaseComponentType component, MessageType message) {
            // Waits one frame before reactivating the object, applying the response and
            // subscribing to changes.
            yield return null;
            component.gameObject.SetActive(true);
            updateProperty(component, message);
            subscribeToPropertyChange(component, true);
        }

        protected static void SendPropertyUpdate (MessageType message) {
            ZensatraManager<SessionClient>.Instance.SendReliable<MessageType>(Instance.updateMessageName, message);
        }

        public static void RegisterComponent (NetworkComponentType component) {       
            NetworkIdentity identity = component.GetComponent<NetworkIdentity>();
            BaseComponentType baseComponent = component.GetComponent<BaseComponentType>();
    
            identity.WhenReady(() => {
                // Dictionary.Add throws if the same instance id is registered twice without
                // unregistering.
                Instance.objects.Add(identity.InstanceId, baseComponent);

                // Check if the object was instantiated locally 
                if (identity.CreationMethod == ObjectCreationMethod.CreatedLocally || identity.IsSceneObject) {
                    // The object stays hidden until this client's response arrives and
                    // LoadEnumerator reactivates it.
                    component.gameObject.SetActive(false);
                }
                
                ZensatraManager<SessionClient>.Instance.SendReliable<MessageType>(Instance.requestMessageName, Instance.GetCurrentData(component.GetComponent<BaseComponentType>()));
            });

            if (identity.CreationMethod != ObjectCreationMethod.CreatedLocally || !identity.IsSceneObject) {
                Instance.subscribeToPropertyChange(baseComponent, true);
            }
        }

        public static void UnregisterComponent (NetworkComponentType component) {
            NetworkIdentity identity = component.GetComponent<NetworkIdentity>();

            if (identity) {
                // Removing an id that is not present, or calling after the manager is gone, does
                // nothing.
                WeakInstance?.objects?.Remove(identity?.InstanceId ?? default);
            }

            BaseComponentType manipulatable = component.GetComponent<BaseComponentType>();

            if (manipulatable) {
                WeakInstance?.subscribeToPropertyChange.Invoke(manipulatable, false);
            }
        }
    }
}
