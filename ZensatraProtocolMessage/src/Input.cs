/*
 * Names the input messages: setting position and setting rotation each use their own string and
 * Proto type, InputSetPosition or InputSetRotation.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;
#pragma warning disable 1591
#pragma warning disable 0219

namespace Zensatra.Protocol.Message
{

    public static class Input
    {
        public static readonly MessageName<InputSetPosition> SetPosition = new MessageName<InputSetPosition>("Input.SetPosition");
        public static readonly MessageName<InputSetRotation> SetRotation = new MessageName<InputSetRotation>("Input.SetRotation");
    }
}
