/*
 * Lists the client message names, each a static readonly MessageName that ties a
 * "Client."-prefixed string to the Proto type of its messages. Requests and responses are separate
 * names with their own types.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;
using Google.Protobuf.WellKnownTypes;
#pragma warning disable 1591
#pragma warning disable 0219

namespace Zensatra.Protocol.Message
{
    public static class Client
    {

        /// <summary>
        /// The list request carries Empty from the Protobuf well-known types, so it has no fields;
        /// its reply is ListResponse below, carrying ClientIdentities.
        /// </summary>
        public static readonly MessageName<Empty> ListRequest = new MessageName<Empty>("Client.ListRequest");
        public static readonly MessageName<ClientAddRequest> AddRequest = new MessageName<ClientAddRequest>("Client.AddRequest");
        public static readonly MessageName<ClientAddResponse> AddResponse = new MessageName<ClientAddResponse>("Client.AddResponse");
        public static readonly MessageName<ClientIdentity> RemoveRequest = new MessageName<ClientIdentity>("Client.RemoveRequest");
        public static readonly MessageName<ClientIdentity> RemoveResponse = new MessageName<ClientIdentity>("Client.RemoveResponse");
        public static readonly MessageName<ClientIdentities> ListResponse = new MessageName<ClientIdentities>("Client.ListResponse");
        /// <summary>
        /// The TCP and UDP pings use distinct names over the same ClientIdentity type, so the name
        /// alone tells them apart.
        /// </summary>
        public static readonly MessageName<ClientIdentity> PingTCP = new MessageName<ClientIdentity>("Client.PingTCP");
        public static readonly MessageName<ClientIdentity> PingUDP = new MessageName<ClientIdentity>("Client.PingUDP");
        public static readonly MessageName<ClientLag> Lag = new MessageName<ClientLag>("Client.Lag");
        public static readonly MessageName<ClientIdentity> Die = new MessageName<ClientIdentity>("Client.Die");
        public static readonly MessageName<ClientModeUpdate> UpdateMode = new MessageName<ClientModeUpdate>("Client.UpdateMode");

    }
}
