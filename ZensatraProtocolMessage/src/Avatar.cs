/*
 * Collects the avatar message names. Each static readonly field pairs a string prefixed "Avatar."
 * with the Proto type its messages use, and is created once and shared by every caller.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;
using Zensatra.Protocol.Proto.Avatar;
#pragma warning disable 1591
#pragma warning disable 0219

namespace Zensatra.Protocol.Message
{
    public static class Avatar
    {
        /// <summary>
        /// Unlike the other members, this is a plain string constant with no message type bound to
        /// it.
        /// </summary>
        public const string LipsyncPacket = "Avatar.LipsyncPacket";

        /// <summary>
        /// Asking for a model sends only a ClientIdentity, while setting one sends the full Model.
        /// </summary>
        public static readonly MessageName<ClientIdentity> GetModel = new MessageName<ClientIdentity>("Avatar.GetModel");
        public static readonly MessageName<Model> SetModel = new MessageName<Model>("Avatar.SetModel");
        public static readonly MessageName<ModelMutation> MutateModel = new MessageName<ModelMutation>("Avatar.MutateModel");
        public static readonly MessageName<GetEvent> GetEvent = new MessageName<GetEvent>("Avatar.GetEvent");
        public static readonly MessageName<SetEvent> SetReliableEvent = new MessageName<SetEvent>("Avatar.SetReliableEvent");
        public static readonly MessageName<SetEvent> SetUnreliableEvent = new MessageName<SetEvent>("Avatar.SetUnreliableEvent");
        public static readonly MessageName<IKPacket> IKPacket = new MessageName<IKPacket>("Avatar.IKPacket");
        /// <summary>
        /// Gesture names add a third segment under "Avatar.Gesture.". The request name uses
        /// ClientIdentity, and the play, stop and response names use AvatarGestureEvent.
        /// </summary>
        public static readonly MessageName<AvatarGestureEvent> PlayGesture = new MessageName<AvatarGestureEvent>("Avatar.Gesture.Play");
        public static readonly MessageName<AvatarGestureEvent> StopGesture = new MessageName<AvatarGestureEvent>("Avatar.Gesture.Stop");
        public static readonly MessageName<ClientIdentity> RequestGesture = new MessageName<ClientIdentity>("Avatar.Gesture.Request");
        public static readonly MessageName<AvatarGestureEvent> ResponseGesture = new MessageName<AvatarGestureEvent>("Avatar.Gesture.Response");

    }
}
