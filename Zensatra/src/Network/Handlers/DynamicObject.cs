/*
 * Keeps one networked object in step with the session. Once its NetworkIdentity is ready, it
 * registers itself with DynamicObjectInstatiator and, if it was created locally, sends an add
 * request carrying its asset id and a path to its nearest networked ancestor. Removal and
 * visibility changes are only requested from the session, and DynamicObjectInstatiator destroys
 * the object when the remove response arrives; outside a room, Remove destroys it at once.
 * Destroying it unregisters it again.
 */
using Zensatra.Protocol;
using Message = Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using UnityEngine;
using Zensatra.Managers;
using System;
using System.Linq;
using System.Text;
using Zensatra.Network.Managers;
using Zensatra.Interfaces;
using Zensatra.Objects;
using Zensatra.JalnoRel.Components;
using Transform = UnityEngine.Transform;

#nullable enable
namespace Zensatra.Network.Handlers
{
    /*
     * DynamicObject
     *
     * This object controls requests to add, remove and change the visibility of dynamic objects on the network.
     * It requires a NetworkIdentity on the same object.
     */
    public class DynamicObject : MonoBehaviour, IObjectContext
    {
        /// <summary>
        /// Key that receivers look up in their DynamicAssetTable to pick the prefab to instantiate.
        /// </summary>
        public string? AssetId;
        /// <summary>
        /// When set, the add request sends RemoteCounterpart's AssetId instead of this one, so
        /// other clients instantiate the counterpart's prefab; RemoteCounterpart must then be
        /// assigned.
        /// </summary>
        public bool OverrideOnRemote = false;
        public DynamicObject RemoteCounterpart;
        /// <summary>
        /// Copied into the add request as is; nothing else here reads it.
        /// </summary>
        public bool LocallyOwned = false;
        /// <summary>
        /// Looked up with GetComponent on every access, so it is null when no NetworkIdentity is
        /// attached.
        /// </summary>
        public NetworkIdentity? Identity => GetComponent<NetworkIdentity>();
        /// <summary>
        /// Builds "id/name/.../name" from the nearest ancestor with a NetworkIdentity down to the
        /// direct parent. It appends reversed segments while climbing and reverses the whole string
        /// at the end. Example: parent Arm under Body under identity 42 builds "mrA", then
        /// "mrA/ydoB", then "mrA/ydoB/24", and returns "42/Body/Arm"; a direct parent with identity
        /// 42 gives "42".
        /// </summary>
        private string? GetNetworkObjectPath()
        {
            StringBuilder sb = new StringBuilder(140);
            Transform currentTransform = transform;
            var i = 0;
            // Assigns and tests in one step through Transform's implicit bool conversion, so the
            // loop stops after passing the root.
            while (currentTransform = currentTransform.parent)
            {
                var identity = currentTransform.GetComponent<NetworkIdentity>();
                if (i > 0)
                {
                    sb.Append("/");
                }
                if (identity)
                {
                    sb.Append(identity.InstanceId.ToString().Reverse().ToArray());
                    return string.Concat(sb.ToString().Reverse());
                }
                sb.Append(currentTransform.name.Reverse().ToArray());
                i++;
            }

            // Reached when no ancestor has a NetworkIdentity; a root object returns null without a
            // warning, and Start then sends an empty ParentPath.
            if (transform.parent != null)
                UnityEngine.Debug.LogWarning("DynamicObject::GetNetworkObjectPath: " +
                                             $"Network Object {name} has been parented to a transform hierarchy without a NetworkObject above it.");
            return null;

        }

        /// <summary>
        /// Drops this object from the registry, so later remove responses and parent lookups no
        /// longer find it.
        /// </summary>
        private void OnDestroy()
        {
            if (Identity?.InstanceId != null)
                DynamicObjectInstatiator.WeakInstance.UnregisterNetworkObject(this);
        }

        private void Start()
        {
            // Assumes a NetworkIdentity is attached; the scene-object check below only logs, and
            // setup continues.
            var networkIdentity = Identity!;
            if (networkIdentity.IsSceneObject)
            {
                Debug.LogError($"{nameof(DynamicObject)}::{nameof(Start)}: DynamicObject should not be attached to an Identity with SceneId.");
            }

            networkIdentity.WhenReady(() =>
            {
                // Registered before the add request is sent, so an add response echoing this id is
                // skipped by AddResponse's registry check.
                DynamicObjectInstatiator.Instance.RegisterNetworkObject(this);
                // Objects spawned by DynamicObjectInstatiator have their creation method set
                // before Start runs, so they never send an add request.
                if (networkIdentity.CreationMethod == ObjectCreationMethod.CreatedLocally && !networkIdentity.IsSceneObject) // don't send a request for an instance that was already in the scene
                {
                    var parentPath = this.GetNetworkObjectPath();
                    // Every new object starts with Owner visibility; SetPublic later requests
                    // Visible.
                    SessionClient.Instance.SendReliable(Message.DynamicObject.AddRequest,
                        new DynamicObjectAddRequest
                        {
                            InstanceId = networkIdentity.InstanceId,
                            ClientId = SessionClient.Instance.ClientId,
                            AssetId = OverrideOnRemote ? RemoteCounterpart.AssetId : AssetId,
                            ParentPath = parentPath ?? "",
                            LocallyOwned = LocallyOwned,
                            Visibility = DynamicObjectVisibility.Owner
                        });
                }
                var modelAsset = networkIdentity.GetComponent<ModelAsset>();
                // Only objects spawned from an add response after this client joined get
                // AllowImportSound; ones loaded from the initial list do not.
                if (modelAsset && networkIdentity.CreationMethod == ObjectCreationMethod.CreatedAfterJoining)
                {
                    modelAsset.AllowImportSound();
                }

            });
        }

        /// <summary>
        /// Only asks the session; the GameObject stays until DynamicObjectInstatiator receives the
        /// matching remove response.
        /// </summary>
        private void RequestRemove()
        {
            var id = this.GetComponent<NetworkIdentity>();
            Debug.Log($"{nameof(DynamicObject)}::RequestRemove: Removing Dynamic Object {name}, id {id.InstanceId}");
            SessionClient.Instance.SendReliable(Message.DynamicObject.RemoveRequest, new DynamicObjectRemoveRequest()
            { InstanceId = id.InstanceId, ClientId = SessionClient.Instance.ClientId });
        }

        private void RequestVisibility(DynamicObjectVisibility visibility)
        {
            var id = this.GetComponent<NetworkIdentity>();
            Debug.Log($"{nameof(DynamicObject)}::{nameof(RequestVisibility)}: Setting Dynamic Object {name} visibility to {visibility}");
            SessionClient.Instance.SendReliable(Message.DynamicObject.VisibilityRequest, new DynamicObjectVisibilityRequest()
            { InstanceId = id.InstanceId, ClientId = SessionClient.Instance.ClientId, Visibility = visibility });
        }

        /// <summary>
        /// Outside a room nothing is sent and the object is destroyed directly; in a room, a remove
        /// request goes out for this object and for every active DynamicObject below it.
        /// </summary>
        public void Remove()
        {
            if(RoomManager.Current == null)
            {
                Destroy(gameObject);
                return;
            }
            RemoveInternal(transform);
        }

        public void SetPublic()
        {
            RequestVisibility(DynamicObjectVisibility.Visible);
        }

        public void SetPrivate()
        {
            RequestVisibility(DynamicObjectVisibility.Owner);
        }


        private static void RemoveInternal(Transform tr)
        {

            // GetComponentsInChildren includes this object's own component and skips inactive
            // children by default.
            tr.GetComponentsInChildren<DynamicObject>().ForEach(o => o.RequestRemove());
        }

        /// <summary>
        /// Supplies a "Delete" label and an action that runs Remove, so either path of Remove
        /// applies when it is chosen.
        /// </summary>
        public (string,Action) GetObjectContext()
        {
            return new ("Delete",
            () =>
            {
                Remove();
            });
        }
    }
}
