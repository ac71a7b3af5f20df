using Zensatra.Managers;
using Zensatra.Network.Handlers;
using Zensatra.Protocol;
using Message = Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using Zensatra.Tools;

namespace Zensatra.Network.Managers {
	/// <summary>
	/// Shares only the page URL of a web view through the base property manager's messages.
	/// </summary>
	[InstantiateOnStart]
	public class NetworkWebViewManager : BasePropertyNetworkManager<NetworkWebViewManager,NetworkWebView,WebViewControllerBase,WebView> {
		protected override void Awake() {
			base.Awake();
			
			requestMessageName=Message.WebView.Request;
			responseMessageName=Message.WebView.Response;
			updateMessageName=Message.WebView.Update;

			// An empty URL is no page: the reply to a spawner's request sent before its page loaded
			// keeps the page it loaded meanwhile.
			updateProperty=(controller,update) => { if(update.Url!="") controller.LoadUrl(update.Url,invokeUpdate: false); };
			subscribeToPropertyChange=(webViewController,subscribe) => {
				if(subscribe)
					webViewController.StateUpdated+=OnPropertyChanged;
				else webViewController.StateUpdated-=OnPropertyChanged;
			};
		}

		/// <summary>
		/// Runs when the controller reports a state change. The update waits until the identity has
		/// an instance ID and carries the sender's ClientId, like GetCurrentData.
		/// </summary>
		private void OnPropertyChanged(WebViewControllerBase controller) {
			var identity=controller.GetComponent<NetworkIdentity>();
			identity.WhenReady(() => SendPropertyUpdate(new WebView {
				InstanceId=identity.InstanceId,
				ClientId=ZensatraManager<SessionClient>.Instance.ClientId,
				Url=controller.Url
			}));
		}

		#region Default implementation
		protected override WebView GetCurrentData(WebViewControllerBase controller) => new WebView {
			InstanceId=controller.GetComponent<NetworkIdentity>().InstanceId,
			ClientId=ZensatraManager<SessionClient>.Instance.ClientId,
			Url=controller.Url
		};

		protected override uint GetClientId(WebView webView) => webView.ClientId;
		protected override uint GetInstanceId(WebView webView) => webView.InstanceId;
		#endregion
	}
}
