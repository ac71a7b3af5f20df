/*
 * Names the single session message, which carries a SessionRemainingTime payload.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;

namespace Zensatra.Protocol.Message {
  public static class Session {
    public static readonly MessageName<SessionRemainingTime> RemainingTime = new MessageName<SessionRemainingTime>("Session.RemainingTime");
  }
}
