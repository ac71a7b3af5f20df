using Zensatra.Network;
using Zensatra.Protocol.Proto;
using ProtoAvatar = Zensatra.Protocol.Proto.Avatar;
using AvatarMessage = Zensatra.Protocol.Message.Avatar;
using ClientMessage = Zensatra.Protocol.Message.Client;

namespace Zensatra.Managers
{
    public partial class RemoteClients
    {
        /// <summary>
        /// Registers this manager's listeners on the connection's dispatch and asks for the
        /// clients already in the space. Unreliable SetEvents are queued for the parse job.
        /// </summary>
        private void Initialize()
        {
            var session = SessionClient.Instance;
            session.ListenReliable<ClientAddResponse>(ClientMessage.AddResponse, Add);
            session.ListenReliable<ClientIdentities>(ClientMessage.ListResponse, Add);
            session.ListenReliable<ClientIdentity>(ClientMessage.RemoveResponse, Remove);
            session.ListenReliable<ClientLag>(ClientMessage.Lag, Lag);
            session.ListenReliable<ClientModeUpdate>(ClientMessage.UpdateMode, UpdateMode);
            session.ListenReliable<ProtoAvatar.Model>(AvatarMessage.SetModel, SetModel);
            session.ListenReliable<ProtoAvatar.ModelMutation>(AvatarMessage.MutateModel, MutateModel);
            session.ListenReliable<ProtoAvatar.SetEvent>(AvatarMessage.SetReliableEvent, HandleAvatarEvent);
            session.ListenUnreliable(AvatarMessage.SetUnreliableEvent, inboundUnreliableMessages.Add);
            session.SendReliable(ClientMessage.ListRequest);
        }
    }
}
