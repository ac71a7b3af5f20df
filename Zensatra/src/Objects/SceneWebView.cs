/*
 * Loads web pages into a Vuplex WebViewPrefab and exposes the component through a static Instance
 * set in Awake, so the last SceneWebView to wake wins. ShowUrl loads at once and needs the
 * prefab's WebView to exist already. Initialize waits for the prefab's Initialized event before
 * loading.
 */
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Network;
using UnityEngine;
using Vuplex.WebView;

namespace Zensatra.Objects
{
    public class SceneWebView : MonoBehaviour
    {
        private NetworkIdentity identity;
        [SerializeField]
        private float referenceHeight;
        [SerializeField, Tooltip("Reference to WebViewPrefab.")]
        private WebViewPrefab target;

        /// <summary>
        /// Session key of the current room and instance ID of the attached NetworkIdentity, read
        /// each time they are used.
        /// </summary>
        private string sessionId => RoomManager.Current.serverKey;
        private string objectId => identity.InstanceId.ToString();

        public static SceneWebView Instance;

        private void Awake()
        {
            Instance = this;
            identity = GetComponent<NetworkIdentity>();
        }

        private void Initialize(string url)
        {
            // Each call adds another handler, and every handler loads its own URL when the prefab
            // finishes initializing.
            target.Initialized +=(sender, e) =>
            {
                Debug.Log($"SceneWebView::Initialize: Opening WebView to {url}");
                target.WebView.LoadUrl(url);
            };
        }

        public void ShowUrl(string url)
        {
            target.WebView.LoadUrl(url);
        }
    }
}
