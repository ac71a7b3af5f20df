/*
 * Names the stream messages; all five share the Proto.Stream payload, so only the name string
 * separates start, stop, request, response and aspect changes.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;

namespace Zensatra.Protocol.Message {
  public static class Stream {
    /// <summary>
    /// Proto.Stream is fully qualified because the bare name Stream here resolves to this static
    /// class.
    /// </summary>
    public static readonly MessageName<Zensatra.Protocol.Proto.Stream> Start = new MessageName<Zensatra.Protocol.Proto.Stream>("Stream.Start");
    public static readonly MessageName<Zensatra.Protocol.Proto.Stream> Stop = new MessageName<Zensatra.Protocol.Proto.Stream>("Stream.Stop");
    public static readonly MessageName<Zensatra.Protocol.Proto.Stream> Request = new MessageName<Zensatra.Protocol.Proto.Stream>("Stream.Request");
    public static readonly MessageName<Zensatra.Protocol.Proto.Stream> Response = new MessageName<Zensatra.Protocol.Proto.Stream>("Stream.Response");
    public static readonly MessageName<Zensatra.Protocol.Proto.Stream> SetAspect = new MessageName<Zensatra.Protocol.Proto.Stream>("Stream.SetAspect");
  }
}
