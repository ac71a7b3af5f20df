/*
 * Registers with the web-view typing of BasePropertyNetworkManager when NetworkAwake runs, and
 * unregisters on destroy. Unity requires a NetworkIdentity and a WebViewControllerBase on the same
 * object, and allows one instance.
 */
using Zensatra.Interfaces;
using Zensatra.Network.Managers;
using Zensatra.Protocol.Proto;
using Zensatra.Tools;
using UnityEngine;

namespace Zensatra.Network.Handlers
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity), typeof(WebViewControllerBase))]
    public class NetworkWebView : MonoBehaviour, INetworkComponent
    {
        public void NetworkAwake() => BasePropertyNetworkManager<NetworkWebViewManager, NetworkWebView, WebViewControllerBase, WebView>.RegisterComponent(this);
        private void OnDestroy() => BasePropertyNetworkManager<NetworkWebViewManager, NetworkWebView, WebViewControllerBase, WebView>.UnregisterComponent(this);
    }
}
