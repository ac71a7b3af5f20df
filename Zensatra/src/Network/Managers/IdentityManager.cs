/*
 * Assigns and tracks network identities. An object that needs an id sends a request tagged with a
 * fresh GUID string and waits under that key. When the matching reply arrives, it receives its
 * instance id and authority flag and moves into the id-keyed table. Objects that already have an
 * id go straight into that table. Authority updates, single or batched, are applied by instance
 * id. Both tables are recreated before each scene load, and AddIdentity does nothing until the
 * first one exists.
 */
using Zensatra.Managers;
using Zensatra.Network.Handlers;
using Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using Zensatra.Utils;
using Google.Protobuf.Collections;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Network.Managers
{
    [InstantiateOnStart]
    public class IdentityManager : ZensatraManager<IdentityManager>
    {
        /// <summary>
        /// Pending identity requests keyed by the GUID string sent as Hash. Each entry is removed
        /// when its reply arrives.
        /// </summary>
        private Dictionary<string, NetworkIdentity> identitiesAwaitingResponse;
        /// <summary>
        /// Identities with assigned instance ids, used to route authority updates.
        /// </summary>
        private Dictionary<uint, NetworkIdentity> identities;

        protected override void Awake()
        {
            base.Awake();
            SessionClient.Instance.OnReady(delegate
            {
                SessionClient.Instance.ListenReliable<ObjectIdentityResponse>(Zensatra.Protocol.Message.Object.IdentityResponse, IdentityResponse);
                SessionClient.Instance.ListenReliable<ObjectIdentity>(Zensatra.Protocol.Message.Object.AuhtorityResponse, AuthorityResponse);
                SessionClient.Instance.ListenReliable<ObjectIdentities>(Zensatra.Protocol.Message.Object.AuthoritiesResponse, AuthoritiesResponse);
            });
            LocalScene.BeforeSceneLoaded += Initialize;
        }

        private void Initialize()
        {
            identitiesAwaitingResponse = new Dictionary<string, NetworkIdentity>();
            identities = new Dictionary<uint, NetworkIdentity>();
        }

        private void IdentityResponse(ObjectIdentityResponse response)
        {
            // Only replies to this client's own requests are handled.
            if ((response?.ClientId ?? 0) != SessionClient.Instance.ClientId) return;
            if (identitiesAwaitingResponse.TryGetValue(response.Hash, out NetworkIdentity identity))
            {
                // The pending entry is removed even if its object was destroyed, so dead entries
                // don't build up.
                identitiesAwaitingResponse.Remove(response.Hash);
                if (identity)
                {
                    // The object gets authority only when the reply's AuthorityId equals this
                    // client's id.
                    identity.SetIdentity(response.InstanceId, response.AuthorityId == SessionClient.Instance.ClientId);
                    // Add throws if the instance id is already in the table.
                    identities.Add(response.InstanceId, identity);
                }
            }
        }

        private void AuthoritiesResponse(ObjectIdentities identities)
        {
            // A null message or list is ignored. Otherwise each entry goes through
            // AuthorityResponse in turn.
            RepeatedField<ObjectIdentity> identityList = identities?.ObjectIdentities_;
            if (identityList == null) return;
            identityList.ForEach(i => { AuthorityResponse(i); });
        }

        private void AuthorityResponse(ObjectIdentity objectIdentity)
        {
            NetworkIdentity networkIdentity = null;
            // The `?? false` covers a table not yet created. Unknown or missing ids fall back to 0
            // and are ignored if not found.
            if (identities?.TryGetValue(objectIdentity?.InstanceId ?? 0, out networkIdentity) ?? false)
            {
                networkIdentity.SetAuthority(objectIdentity.InstanceId, objectIdentity.AuthorityId);
            }
        }

        public static void AddIdentity(NetworkIdentity identity)
        {
            // Before the first scene-load Initialize there are no tables, so the identity is not
            // tracked at all.
            if (WeakInstance?.identities == null) return;
            if (identity.RequestIdentity)
            {
                // A new GUID per request lets the reply be matched to this object before it has an
                // instance id.
                string hash = Guid.NewGuid().ToString();
                // The entry is stored before the request is sent, so it is there for
                // IdentityResponse to find.
                Instance.identitiesAwaitingResponse.Add(hash, identity);
                SessionClient.Instance.OnReady(delegate
                {
                    ObjectIdentityRequest identityRequest = new ObjectIdentityRequest
                    {
                        SceneId = identity.SceneId,
                        ClientId = SessionClient.Instance.ClientId,
                        Hash = hash
                    };
                    SessionClient.Instance.SendReliable(Zensatra.Protocol.Message.Object.IdentityRequest, identityRequest);
                }, false);
            }
            else
            {
                // Objects with an existing id are added directly. Add throws on a duplicate
                // instance id.
                Instance.identities.Add(identity.InstanceId, identity);
            }
        }

        public static void RemoveIdentity(NetworkIdentity identity)
        {
            if (WeakInstance?.identities == null) return;
            if (identity)
            {
                WeakInstance?.identities.Remove(identity.InstanceId);
            }
        }

        /// <summary>
        /// With reset true (the default) a request is always sent. With reset false, it is sent
        /// only when the identity lacks authority.
        /// </summary>
        public static void GetAuthority(NetworkIdentity identity, bool reset = true)
        {
            if (reset || !identity.HasAuthority)
            {
                SessionClient.Instance.OnReady(delegate
                {
                    SessionClient.Instance.SendReliable(Zensatra.Protocol.Message.Object.AuthorityRequest, new ObjectAuthorityRequest
                    {
                        InstanceId = identity.InstanceId,
                        ClientId = SessionClient.Instance.ClientId
                    });
                }, false);
            }
        }
    }
}
