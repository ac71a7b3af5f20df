using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Network.Managers;
using Zensatra.Utils;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zensatra.Protocol.Proto;
using Zensatra.Protocol;
using AOT;
using System;

namespace Zensatra.Network {
    /// <summary>
    /// Evaluates a networked object and attempts to obtain an instance id and/or authority over
    /// the object. Allows an object to be defined as a network object when placed in a scene, or
    /// loaded during runtime.
    /// </summary>
    [DisallowMultipleComponent]
    public class NetworkIdentity : MonoBehaviour, INetworkComponent {
        /// <summary>
        /// Should this instance attempt to request an instance identity from server when created.
        /// </summary>
        public bool RequestIdentity { get; set; }
        /// <summary>
        /// Does this instance have authority over this object.
        /// </summary>
        public bool HasAuthority { get; private set; }
        /// <summary>
        /// Does this instance have an instance id.
        /// </summary>
        public bool IsReady { get; private set; }
        /// <summary>
        /// The instance was placed in the scene as a part of a program or binary.
        /// </summary>
        public bool IsSceneObject {
            get {
                // Zero marks an object made at runtime; any nonzero SceneId means it was placed in
                // the scene.
                return SceneId != 0;
            }
        }
        /// <summary>
        /// Unique identity within this scene.
        /// </summary>
        public uint SceneId;
        /// <summary>
        /// Unique identity within all scenes and shared objects.
        /// </summary>
        public uint InstanceId {
            get;
            private set;
        }
        /// <summary>
        /// Invoked when authority has been taken over by a client or the server.
        /// </summary>
        public event System.Action<NetworkIdentity, bool> AuthorityChanged;
        /// <summary>
        /// Invoked when this instance has become "ready" i.e. was granted an instance id.
        /// </summary>
        public event System.Action Ready;

        /// <summary>
        /// How was this instance created. This affects how and when it takes an identity.
        /// </summary>
        public ObjectCreationMethod CreationMethod { get; set; }

        // ---

        private void Awake() {
            // Authority is assumed until the server says otherwise through SetIdentity or
            // SetAuthority.
            HasAuthority = true;
            RequestIdentity = true;
        }

        private void Start() {
            // Scene objects are woken elsewhere; objects loaded at runtime wake their own network
            // components here, once Start has run.
            if (CreationMethod == ObjectCreationMethod.CreatedLocally) {
                // this reflects the outcomes of 'NetworkAwake()'
                GetComponents<INetworkComponent>().ForEach(c => { c.NetworkAwake(); });
            }
        }

        public void NetworkAwake() {
            IdentityManager.AddIdentity(this);
        }

        private void OnDestroy() {
            IdentityManager.RemoveIdentity(this);
        }

        public void WhenReady(System.Action actionToExecute) {
            // If the identity has already arrived, the action runs now, so callers never miss the
            // Ready event.
            if (IsReady) {
                actionToExecute.Invoke();
                return;
            }
            Ready += actionToExecute;
        }

        public void SetIdentity(uint instanceId, bool authority) {
            InstanceId = instanceId;
            IsReady = true;
            HasAuthority = authority;
            RequestIdentity = false;

            Ready?.Invoke();
            // Handlers are cleared after firing, so each runs once and later ones go through the
            // IsReady branch.
            Ready = null;
        }

        public void SetAuthority(uint instanceId, uint authorityId) {
            // Authority holds only when the message is for this instance and names this client;
            // any other owner clears it.
            bool newState = instanceId == InstanceId && authorityId == ZensatraManager< SessionClient >.Instance.ClientId;
            // The event fires only on a real change, not on repeated messages.
            if (newState != HasAuthority) {
                HasAuthority = newState;
                AuthorityChanged?.Invoke(this, HasAuthority);
            }
        }

        public void GetAuthority() {
            // Authority cannot be asked for before an instance id exists, so the call is silently
            // dropped.
            if (!IsReady) {
                return;
            }
            IdentityManager.GetAuthority(this);
        }
    }

}
