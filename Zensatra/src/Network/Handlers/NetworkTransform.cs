/*
 * Registers the object's transform with NetworkTransformManager when NetworkAwake is called and
 * unregisters it on destroy, keeping the parent it had at Awake.
 */
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Network.Managers;
using Zensatra.Protocol;
using Zensatra.Protocol.Proto;
using UnityEngine;
using UnityEngine.EventSystems;
using Transform = UnityEngine.Transform;

namespace Zensatra.Network.Handlers
{
    [RequireComponent(typeof(NetworkIdentity))]
    [DisallowMultipleComponent]
    public class NetworkTransform : MonoBehaviour, INetworkComponent
    {
        public Transform SceneParent { get; private set; }
        private void Awake()
        {
            // Records the parent at Awake, which is before the instantiator reparents the object
            // under its network parent.
            SceneParent = transform.parent;
        }

        /// <summary>
        /// DynamicObjectInstatiator calls this only after the identity and network parent are set,
        /// so the manager registers the final state.
        /// </summary>
        public void NetworkAwake()
        {
            NetworkTransformManager.RegisterNetworkTransform(this);
        }

        /// <summary>
        /// Runs on every destroy, registered or not.
        /// </summary>
        private void OnDestroy()
        {
            NetworkTransformManager.UnregisterNetworkTransform(this);
        }
    }
}
