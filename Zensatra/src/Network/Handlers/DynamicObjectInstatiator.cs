/*
 * Creates local instances of networked dynamic objects from the session's add and list responses,
 * destroys them on remove responses, and keeps a map from instance id to live DynamicObject. The
 * map and a pending-id list are recreated before each scene load, and a list request goes out
 * after it. Until the first load both are null, so registrations are dropped and add responses
 * ignored. List entries are instantiated one per frame in a coroutine and stay pending until their
 * DynamicObject registers itself from its Start.
 */
#nullable enable
using System.Linq;
using System;
using Zensatra.Protocol;
using Message = Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using Zensatra.Interfaces;
using Zensatra.Managers;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

namespace Zensatra.Network.Handlers
{
    /*
     * DynamicObjectInstatiator
     *
     * Handles network responses to create or delete instances of a dynamic object, and keeps a registry
     * of the dynamic objects present in the current scene.
     */
    [AllowImplicitInstantiation]
    [InstantiateOnStart]
    public class DynamicObjectInstatiator : ZensatraManager<DynamicObjectInstatiator>
    {
        /// <summary>
        /// Ids from a list response that are queued for instantiation but not yet registered;
        /// checked so that a repeated list or add response for the same id does not spawn it twice.
        /// </summary>
        private List<uint> objectsUnderInstantiation;
        /// <summary>
        /// Instance id to live DynamicObject; filled by RegisterNetworkObject and read for removal,
        /// duplicate checks and parenting.
        /// </summary>
        private Dictionary<uint, DynamicObject> networkObjectRegistry;

        /// <summary>
        /// Must be assigned; Awake initializes it, and InstantiateObject looks prefabs up in it by
        /// asset id.
        /// </summary>
        public DynamicAssetTable DynamicObjectPrefabs;

        protected override void Awake()
        {
            base.Awake();
            DynamicObjectPrefabs.Initialize();
            SessionClient.Instance.OnReady(SetupListeners, persist: true);
            // Runs before each scene load, so ids from the previous scene do not carry over.
            LocalScene.BeforeSceneLoaded += () =>
            {
                objectsUnderInstantiation = new List<uint>();
                networkObjectRegistry = new Dictionary<uint, DynamicObject>();
            };

            // Asks for every dynamic object already in the session once the new scene exists to
            // parent them into.
            LocalScene.AfterSceneLoaded += () =>
            {
                SessionClient.Instance.SendReliable(Message.DynamicObject.ListRequest,
                    new ClientIdentity() { ClientId = SessionClient.Instance.ClientId});
            };
            
        }
        
        private void SetupListeners()
        {
            SessionClient.Instance.ListenReliable<Protocol.Proto.DynamicObject>(Message.DynamicObject.AddResponse, AddResponse);
            SessionClient.Instance.ListenReliable<DynamicObjects>(Message.DynamicObject.ListResponse, ListResponse);
            SessionClient.Instance.ListenReliable<DynamicObjectRemoveResponse>(Message.DynamicObject.RemoveResponse,
                RemoveResponse);
        }

        private void RemoveResponse(DynamicObjectRemoveResponse response)
        {
            // A null response maps to id 0, which is then looked up like any other id.
            uint id = response?.InstanceId ?? 0;
            if (networkObjectRegistry != null && networkObjectRegistry.TryGetValue(id, out var networkObject))
            {
                // Destroying the GameObject runs DynamicObject.OnDestroy, which removes the entry
                // from the registry.
                Destroy(networkObject.gameObject);
            }
            else
            {
                Debug.LogWarning($"DynamicObjectInstatiator: Trying to unknown object, with instanceId {id}!");
            }
        }

        private void ListResponse(DynamicObjects? objects)
        {
            // A null message also fails this check and is ignored, as are lists addressed to other
            // clients.
            if (objects?.ClientId != SessionClient.Instance.ClientId)
            {
                return;
            }

            // Example: entries 1, 2 and 3, where 2 is registered and 3 is pending, leave only 1 to
            // instantiate.
            var objectArray = objects?.DynamicObjects_?.Where(o =>
                !networkObjectRegistry.ContainsKey(o.InstanceId) && !objectsUnderInstantiation.Contains(o.InstanceId)).ToArray();
            objectArray.ForEach(o =>
            {
                objectsUnderInstantiation.Add(o.InstanceId);
            });
            // Ids are marked pending before the coroutine starts, so a list arriving in the
            // meantime skips them.
            NetworkLoadCoroutineManager.StartLoadCoroutine(InstantiateDynamicObjects(objectArray));
        }

        private void AddResponse(Protocol.Proto.DynamicObject? response)
        {
            // Only responses carrying this client's id are handled.
            if (response?.ClientId != SessionClient.Instance.ClientId) return;
            // Ids already registered or still in objectsUnderInstantiation are skipped here, and
            // so is any add before the first scene load; the list requested after it carries it.
            if (networkObjectRegistry == null || networkObjectRegistry.ContainsKey(response?.InstanceId ?? 0) ||
                objectsUnderInstantiation.Contains(response?.InstanceId ?? 0)) return;
            // Marked CreatedAfterJoining, unlike list entries, which DynamicObject.Start uses to
            // decide on import sound.
            InstantiateObject(response!.InstanceId, response.AssetId, response.ParentPath, ObjectCreationMethod.CreatedAfterJoining);
        }

        /// <summary>
        /// Reads the format from DynamicObject.GetNetworkObjectPath: the text before the first
        /// slash is the parent's instance id and the rest is a child path, so "42/Body/Arm" finds
        /// object 42 and calls Find("Body/Arm") on it. A non-numeric id makes uint.Parse throw, an
        /// unregistered id leaves the object unparented, and a path Find cannot resolve gives
        /// SetParent(null).
        /// </summary>
        private void SetNetworkObjectParent(DynamicObject networkObject, string parentPath)
        {
            if (string.IsNullOrEmpty(parentPath)) return;
            var pathSeparatorIndex = parentPath.IndexOf('/');
            uint parentId;
            if (pathSeparatorIndex == -1)
            {
                parentId = uint.Parse(parentPath);
            }
            else
            {
                parentId = uint.Parse(parentPath.Substring(0, pathSeparatorIndex));
            }
            if (networkObjectRegistry.TryGetValue(parentId, out var parentDynamicObject))
            {
                var sceneParent = pathSeparatorIndex == -1 ? parentDynamicObject.transform :
                    parentDynamicObject.transform.Find(parentPath.Substring(pathSeparatorIndex + 1));
                networkObject.transform.SetParent(sceneParent);
            }
        }

        private IEnumerator InstantiateDynamicObjects(IEnumerable<Protocol.Proto.DynamicObject> objects)
        {
            // The first yield delays all work to the next frame; the one inside the loop spreads
            // instantiation to one object per frame.
            yield return null;
            foreach (var o in objects)
            {
                InstantiateObject(o.InstanceId, o.AssetId, o.ParentPath, ObjectCreationMethod.CreatedBeforeJoining);
                yield return null;
            }
        }
        public void RegisterNetworkObject(DynamicObject networkObject)
        {
            // Moves the id from pending to live; Dictionary.Add throws if the id is already
            // registered. Both calls do nothing before the first scene load.
            objectsUnderInstantiation?.Remove(networkObject.Identity.InstanceId);
            networkObjectRegistry?.Add(networkObject.Identity.InstanceId, networkObject);
        }

        public void UnregisterNetworkObject(DynamicObject networkObject)
        {
            networkObjectRegistry?.Remove(networkObject.Identity.InstanceId);
        }

        private void InstantiateObject(uint id, string assetId, string parentPath, ObjectCreationMethod creationMethod)
        {
            var setupObject = DynamicObjectPrefabs.GetDynamicObject(assetId);
            if (setupObject)
            {
                var instantiatedObject = Instantiate(setupObject);
                // Set before Start runs, so DynamicObject.Start sees a non-local creation method
                // and sends no add request back.
                instantiatedObject.Identity.CreationMethod = creationMethod;
                instantiatedObject.Identity.SetIdentity(id, false);
                SetNetworkObjectParent(instantiatedObject, parentPath);
                var networkComponents = instantiatedObject.GetComponents<INetworkComponent>();
                // Only INetworkComponents on the root object get NetworkAwake, after identity and
                // parent are in place.
                networkComponents.ForEach(c => c.NetworkAwake());
            }
            else
            {
                // Unknown asset ids create nothing, and nothing is registered for the id.
                Debug.LogError($"DynamicObjectInstatiator: Received AssetId {assetId} not present on local instance!");
            }
        }
    }
}
