/*
 * Ties an object with a NetworkIdentity and a MaterialChange to NetworkMaterialManager,
 * registering it on NetworkAwake and unregistering it when destroyed.
 */
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Network.Managers;
using Zensatra.Protocol;
using Zensatra.Protocol.Proto;
using Zensatra.Tools;
using UnityEngine;
using UnityEngine.EventSystems;


namespace Zensatra.Network.Handlers
{
    [RequireComponent(typeof(NetworkIdentity), typeof(MaterialChange))]
    [DisallowMultipleComponent]
    public class NetworkMaterial : MonoBehaviour, INetworkComponent
    {
        
        public void NetworkAwake()
        {
            NetworkMaterialManager.RegisterComponent(this);
        }

        /// <summary>
        /// Unregisters even if NetworkAwake never ran.
        /// </summary>
        private void OnDestroy()
        {
            NetworkMaterialManager.UnregisterComponent(this);
        }
    }
}
