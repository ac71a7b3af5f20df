/*
 * Specializes the base property network manager for material selection. It supplies the message
 * names and how an incoming Material message is applied: set CurrentIndex, then
 * ChangeMaterialLocal. It also supplies how to subscribe or unsubscribe from a MaterialChange's
 * updates. A local change is sent, once the identity is ready, as a Material message with the
 * instance id, this client's id and the new index. GetCurrentData builds the same message from
 * current state, and the two id getters expose a message's ids to the base class.
 */
using Zensatra.Managers;
using Zensatra.Tools;
using Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;

namespace Zensatra.Network.Managers
{
    [InstantiateOnStart]
    public class NetworkMaterialManager : BasePropertyNetworkManager<NetworkMaterialManager, Handlers.NetworkMaterial, Tools.MaterialChange, Protocol.Proto.Material>
    {
        protected override void Awake()
        {
            // base.Awake runs first, and the message names and delegates are assigned after it.
            base.Awake();
            requestMessageName = Zensatra.Protocol.Message.Material.Request;
            responseMessageName = Zensatra.Protocol.Message.Material.Response;
            updateMessageName = Zensatra.Protocol.Message.Material.Update;
            // Applies a received index and then updates the material locally.
            updateProperty = delegate (MaterialChange materialChange, Protocol.Proto.Material materialUpdate)
            {
                materialChange.CurrentIndex = materialUpdate.Index;
                materialChange.ChangeMaterialLocal();
            };
            // The same method is added or removed depending on the flag, so it can be unsubscribed
            // later.
            subscribeToPropertyChange = delegate (MaterialChange materialChange, bool subscribe)
            {
                if (subscribe)
                {
                    materialChange.MaterialUpdated += OnPropertyChanged;
                }
                else
                {
                    materialChange.MaterialUpdated -= OnPropertyChanged;
                }
            };
        }
        private void OnPropertyChanged(MaterialChange obj, int index)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            // The update waits for WhenReady, because the message needs the identity's InstanceId.
            identity.WhenReady(delegate
            {
                SendPropertyUpdate(new Protocol.Proto.Material
                {
                    InstanceId = identity.InstanceId,
                    ClientId = SessionClient.Instance.ClientId,
                    Index = index
                });
            });
        }
        protected override Protocol.Proto.Material GetCurrentData(MaterialChange data)
        {
            // Snapshot of the current selection, tagged with this client's id.
            return new Protocol.Proto.Material
            {
                InstanceId = data.GetComponent<NetworkIdentity>().InstanceId,
                ClientId = SessionClient.Instance.ClientId,
                Index = data.CurrentIndex
            };
        }

        protected override uint GetClientId(Protocol.Proto.Material material)
        {
            return material.ClientId;
        }

        protected override uint GetInstanceId(Protocol.Proto.Material material)
        {
            return material.InstanceId;
        }
    }
}
