/*
 * Syncs the asset path of each object across the session, and on receiving a path downloads the
 * bytes through AWSManager and hands them to the asset. Awake fills in the base manager's three
 * message names and two delegates: updateProperty applies a received update, and
 * subscribeToPropertyChange attaches or detaches OnPropertyChanged on AssetUpdated. A local change
 * is sent with SendPropertyUpdate once the object's NetworkIdentity is ready. GetCurrentData
 * builds a full snapshot in the same message type, and the two id getters let the base read ids
 * from a message.
 */
using Zensatra.Managers;
using Zensatra.Objects;
using Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using UnityEngine;

namespace Zensatra.Network.Managers
{
    /// <summary>
    /// Syncs the loaded asset path of each object. Receivers fetch the bytes themselves by path.
    /// </summary>
    [InstantiateOnStart]
    public class NetworkAssetManager : BasePropertyNetworkManager<NetworkAssetManager, Handlers.NetworkAsset, Objects.BaseAsset, Protocol.Proto.Asset>
    {
        static readonly string indicatorPath = "Utils/LoadingIndicator";
        private GameObject indicatorPrefab;

        protected override void Awake()
        {
            base.Awake();
            indicatorPrefab = Resources.Load<GameObject>(indicatorPath);
            requestMessageName = Zensatra.Protocol.Message.Asset.Request;
            responseMessageName = Zensatra.Protocol.Message.Asset.Response;
            updateMessageName = Zensatra.Protocol.Message.Asset.Update;
            // The download is asynchronous, and SetData runs only in the success callback, so the
            // asset keeps its previous data until the bytes arrive.
            updateProperty = delegate (BaseAsset asset, Protocol.Proto.Asset update)
            {
                GameObject indicator = null;
                // A loading indicator is shown while the download runs, and is destroyed on both
                // success and failure.
                if (asset.UseIndicator())
                {
                    // The indicator spawns at the object's position with no rotation. When
                    // UseIndicator is false, indicator stays null.
                    indicator = Instantiate(indicatorPrefab, asset.transform.position, Quaternion.identity);
                }
                AWSManager.Instance.RetrieveObject(update.Path, delegate (byte[] data)
                {
                    asset.SetData(update.Path, data);
                    Destroy(indicator);
                }, delegate (string error)
                {
                    // On failure the asset's data is left untouched and only the error is logged,
                    // with the instance id and the path.
                    Debug.LogError($"Failed to load asset for instanceId {update.InstanceId}, path {update.Path}\n{error}");
                    Destroy(indicator);
                });
            };
            // True adds the handler and false removes it. Removing a handler that was never added
            // does nothing under C# event rules.
            subscribeToPropertyChange = delegate (BaseAsset assetContent, bool subscribe)
            {
                if (subscribe)
                {
                    assetContent.AssetUpdated += OnPropertyChanged;
                }
                else
                {
                    assetContent.AssetUpdated -= OnPropertyChanged;
                }
            };
        }
        private void OnPropertyChanged(BaseAsset asset)
        {
            NetworkIdentity identity = asset.GetComponent<NetworkIdentity>();
            // Path is read inside the delegate, so the path sent is the one the asset holds when
            // the id becomes ready, not when the event fired.
            identity.WhenReady(delegate
            {
                SendPropertyUpdate(new Protocol.Proto.Asset
                {
                    InstanceId = identity.InstanceId,
                    ClientId = SessionClient.Instance.ClientId,
                    Path = asset.Path
                });
            });
        }
        /// <summary>
        /// An empty path is sent instead of null, because protobuf string fields reject null.
        /// </summary>
        protected override Protocol.Proto.Asset GetCurrentData(BaseAsset asset)
        {
            return new Protocol.Proto.Asset
            {
                InstanceId = asset.GetComponent<NetworkIdentity>().InstanceId,
                ClientId = SessionClient.Instance.ClientId,
                Path = asset.Path ?? ""
            };
        }

        /// <summary>
        /// These getters return the raw message fields. A message without ids gives 0 for both.
        /// </summary>
        protected override uint GetClientId(Protocol.Proto.Asset asset)
        {
            return asset.ClientId;
        }
        protected override uint GetInstanceId(Protocol.Proto.Asset asset)
        {
            return asset.InstanceId;
        }
    }
}
