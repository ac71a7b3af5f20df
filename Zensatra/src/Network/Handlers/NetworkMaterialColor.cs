/*
 * Registers its object with NetworkMaterialColorManager on NetworkAwake and unregisters it on
 * destroy.
 */
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Network.Managers;
using Zensatra.Protocol;
using Zensatra.Tools;
using UnityEngine;
using UnityEngine.EventSystems;


namespace Zensatra.Network.Handlers
{
    /// <summary>
    /// Only MaterialColor is required here; unlike NetworkMaterial, no NetworkIdentity is added.
    /// </summary>
    [RequireComponent(typeof(MaterialColor))]
    [DisallowMultipleComponent]
    public class NetworkMaterialColor : MonoBehaviour, INetworkComponent
    {
       
        //Register this component with the network manager
        public void NetworkAwake()
        {
            NetworkMaterialColorManager.RegisterComponent(this);
        }

        private void OnDestroy()
        {
            NetworkMaterialColorManager.UnregisterComponent(this);
        }
    }
}
