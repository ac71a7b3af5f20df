/*
 * Ties this object's lifetime to NetworkVideoManager: NetworkAwake registers the component and
 * OnDestroy removes it. Unity requires a NetworkIdentity and a VideoController beside it and
 * allows only one per object.
 */
using Zensatra.Interfaces;
using Zensatra.Network.Managers;
using Zensatra.Protocol.Proto;
using Zensatra.Tools;
using UnityEngine;

namespace Zensatra.Network.Handlers
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity), typeof(VideoController))]
    public class NetworkVideo : MonoBehaviour, INetworkComponent
    {

        public void NetworkAwake()=> NetworkVideoManager.RegisterComponent(this);
        private void OnDestroy() => NetworkVideoManager.UnregisterComponent(this);
    }
}
