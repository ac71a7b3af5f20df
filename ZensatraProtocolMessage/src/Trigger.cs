/*
 * Names the two trigger messages, Invoke and Request, which share the Proto.Trigger payload and
 * differ only by name string.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;

namespace Zensatra.Protocol.Message {
  public static class Trigger {
    public static readonly MessageName<Zensatra.Protocol.Proto.Trigger> Invoke = new MessageName<Zensatra.Protocol.Proto.Trigger>("Trigger.Invoke");
    public static readonly MessageName<Zensatra.Protocol.Proto.Trigger> Request = new MessageName<Zensatra.Protocol.Proto.Trigger>("Trigger.Request");
  }
}
