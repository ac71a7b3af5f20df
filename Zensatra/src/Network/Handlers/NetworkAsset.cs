/*
 * Registers its object with NetworkAssetManager when NetworkAwake is called, which
 * DynamicObjectInstatiator does for objects it spawns, and unregisters it on destroy.
 */
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Network.Managers;
using Zensatra.Objects;
using Zensatra.Protocol;
using Zensatra.Protocol.Proto;
using UnityEngine;
using UnityEngine.EventSystems;


namespace Zensatra.Network.Handlers
{
    [RequireComponent(typeof(NetworkIdentity))]
    [RequireComponent(typeof(BaseAsset))]
    [DisallowMultipleComponent]
    public class NetworkAsset : MonoBehaviour, INetworkComponent
    {
        //Register this component with the network manager
        public void NetworkAwake()
        {
            NetworkAssetManager.RegisterComponent(this);
        }
        /// <summary>
        /// Runs whether or not NetworkAwake was ever called.
        /// </summary>
        private void OnDestroy()
        {
            NetworkAssetManager.UnregisterComponent(this);
        }

       
    }
}
