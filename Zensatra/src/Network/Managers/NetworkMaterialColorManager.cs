/*
 * Syncs one material colour per MaterialColor component, following the same base-manager pattern
 * as the asset manager. Awake sets the colour request, response and update message names and the
 * two delegates. A local colour change is sent as an update once the object has an id. A received
 * colour is applied without raising OnColorChange, so it does not loop back. Colours travel as
 * Vector4 through Conversions.ToVector4, and ToColor turns them back on receipt.
 */
using Zensatra.Managers;
using Zensatra.Tools;
using Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using Zensatra.Utils;

namespace Zensatra.Network.Managers
{
    /// <summary>
    /// Syncs a material colour per object, sent as a Vector4.
    /// </summary>
    [InstantiateOnStart]
    public class NetworkMaterialColorManager : BasePropertyNetworkManager<NetworkMaterialColorManager, Handlers.NetworkMaterialColor, Tools.MaterialColor, Protocol.Proto.MaterialColor>
    {
        protected override void Awake()
        {
            base.Awake();
            requestMessageName = Zensatra.Protocol.Message.Material.ColorRequest;
            responseMessageName = Zensatra.Protocol.Message.Material.ColorResponse;
            updateMessageName = Zensatra.Protocol.Message.Material.ColorUpdate;
            // Value must be set on every incoming message, because ToColor is called on it with no
            // null check.
            updateProperty = delegate (Tools.MaterialColor material, Protocol.Proto.MaterialColor data)
            {
                // The false flag applies the colour without raising the change event, so a
                // received colour is not sent back.
                material.SetColor(data.Value.ToColor(), false);
            };
            // The same handler instance is added and removed, so unsubscribing detaches exactly
            // what subscribing attached.
            subscribeToPropertyChange = delegate (Tools.MaterialColor materialColor, bool subscribe)
            {
                if (subscribe)
                {
                    materialColor.OnColorChange += OnPropertyChanged;
                }
                else
                {
                    materialColor.OnColorChange -= OnPropertyChanged;
                }
            };
        }
        /// <summary>
        /// Colour changes are sent only once the object has a network id.
        /// </summary>
        private void OnPropertyChanged(Tools.MaterialColor material)
        {
            NetworkIdentity identity = material.GetComponent<NetworkIdentity>();
            // material.Color is read inside the delegate. If the colour changes twice before the
            // id is ready, each change calls WhenReady, and each send carries the colour current
            // at send time.
            identity.WhenReady(delegate
            {
                SendPropertyUpdate(new Protocol.Proto.MaterialColor
                {
                    InstanceId = identity.InstanceId,
                    ClientId = SessionClient.Instance.ClientId,
                    Value = Conversions.ToVector4(material.Color)
                });
            });
        }
        /// <summary>
        /// GetComponent is used without a check, so the object must carry a NetworkIdentity, or
        /// InstanceId throws.
        /// </summary>
        protected override Protocol.Proto.MaterialColor GetCurrentData(Tools.MaterialColor material)
        {
            return new Protocol.Proto.MaterialColor
            {
                InstanceId = material.GetComponent<NetworkIdentity>().InstanceId,
                ClientId = SessionClient.Instance.ClientId,
                Value = Conversions.ToVector4(material.Color)
            };
        }

        /// <summary>
        /// This id lets the base tell which client sent a colour.
        /// </summary>
        protected override uint GetClientId(Protocol.Proto.MaterialColor color)
        {
            return color.ClientId;
        }

        protected override uint GetInstanceId(Protocol.Proto.MaterialColor color)
        {
            return color.InstanceId;
        }
    }
}
