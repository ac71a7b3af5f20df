using Zensatra.Network;
using ClientMessage = Zensatra.Protocol.Message.Client;
using AvatarMessage = Zensatra.Protocol.Message.Avatar;

namespace Zensatra.Managers
{
    public partial class RemoteClients
    {
        /// <summary>
        /// Runs on every handshake, since each connection has a new dispatch: listens for the
        /// roster, its changes and the avatars' models and events, then asks for the roster.
        /// Unreliable avatar events are queued for the parse job in Update.
        /// </summary>
        private void Initialize()
        {
            SessionClient session = SessionClient.Instance;
            session.ListenReliable(ClientMessage.AddResponse, Add);
            session.ListenReliable(ClientMessage.ListResponse, Add);
            session.ListenReliable(ClientMessage.RemoveResponse, Remove);
            session.ListenReliable(ClientMessage.Lag, Lag);
            session.ListenReliable(ClientMessage.UpdateMode, UpdateMode);
            session.ListenReliable(AvatarMessage.SetModel, SetModel);
            session.ListenReliable(AvatarMessage.MutateModel, MutateModel);
            session.ListenReliable(AvatarMessage.SetReliableEvent, HandleAvatarEvent);
            session.ListenUnreliable(AvatarMessage.SetUnreliableEvent, message => inboundUnreliableMessages.Add(message));
            session.SendReliable(ClientMessage.ListRequest);
        }
    }
}
