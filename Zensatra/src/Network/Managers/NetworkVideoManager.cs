/*
 * Sets up the shared property manager for video: it names the request, response and update
 * messages, applies received state to a VideoController, and subscribes to StateUpdated so local
 * changes are sent once the identity has an instance id.
 */
using Zensatra.Managers;
using Zensatra.Network.Handlers;
using Zensatra.Protocol;
using Message = Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using Zensatra.Tools;
using Proto = Zensatra.Protocol.Proto;

namespace Zensatra.Network.Managers {
	[InstantiateOnStart]
	public class NetworkVideoManager : BasePropertyNetworkManager<NetworkVideoManager,NetworkVideo,VideoController,Proto.Video> {
		protected override void Awake() {
			base.Awake();
			
			requestMessageName=Message.Video.Request;
			responseMessageName=Message.Video.Response;
			updateMessageName=Message.Video.Update;

			// Every field of a received update goes to SetState, with invokeUpdate false.
			updateProperty=(controller,update) => controller.SetState(update.State,update.Frame,update.Url,update.Volume,update.Loop,invokeUpdate: false);
			subscribeToPropertyChange=(videoController,subscribe) => {
				if(subscribe)
					videoController.StateUpdated+=OnPropertyChanged;
				else videoController.StateUpdated-=OnPropertyChanged;
			};
		}

		/// <summary>
		/// Sends the wanted state and frame, the same fields as GetCurrentData, and waits until the
		/// identity is ready so InstanceId is set.
		/// </summary>
		private void OnPropertyChanged(VideoController controller) {
			var identity=controller.GetComponent<NetworkIdentity>();
			identity.WhenReady(() => SendPropertyUpdate(new Proto.Video {
				ClientId=ZensatraManager<SessionClient>.Instance.ClientId,
				InstanceId=identity.InstanceId,
				State=controller.WantedState,
				Frame=controller.WantedFrame,
				Url=controller.Url,
				Volume=controller.Volume,
				Loop=controller.Loop
			}));
		}

		#region Default implementation
		protected override Proto.Video GetCurrentData(VideoController controller) => new Proto.Video {
			InstanceId=controller.GetComponent<NetworkIdentity>().InstanceId,
			ClientId=ZensatraManager<SessionClient>.Instance.ClientId,
			State=controller.WantedState,
			Frame=controller.WantedFrame,
			Url=controller.Url,
			Volume=controller.Volume,
			Loop=controller.Loop
		};
		protected override uint GetClientId(Proto.Video video) => video.ClientId;
		protected override uint GetInstanceId(Proto.Video video) => video.InstanceId;
		#endregion
	}
}
