/*
 * Names the presentation messages: start, update and stop, plus a request and response, each
 * carrying its own nested payload type under Proto.Presentation.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;

namespace Zensatra.Protocol.Message {
  public static class Presentation {
    /// <summary>
    /// Payload types are written in full because the bare name Presentation inside this class means
    /// the class itself, which has no nested Start type.
    /// </summary>
    public static readonly MessageName<Zensatra.Protocol.Proto.Presentation.Start> Start = new MessageName<Zensatra.Protocol.Proto.Presentation.Start>("Presentation.Start");
    public static readonly MessageName<Zensatra.Protocol.Proto.Presentation.Update> Update = new MessageName<Zensatra.Protocol.Proto.Presentation.Update>("Presentation.Update");
    public static readonly MessageName<Zensatra.Protocol.Proto.Presentation.Stop> Stop = new MessageName<Zensatra.Protocol.Proto.Presentation.Stop>("Presentation.Stop");
    public static readonly MessageName<Zensatra.Protocol.Proto.Presentation.Request> Request = new MessageName<Zensatra.Protocol.Proto.Presentation.Request>("Presentation.Request");
    public static readonly MessageName<Zensatra.Protocol.Proto.Presentation.Response> Response = new MessageName<Zensatra.Protocol.Proto.Presentation.Response>("Presentation.Response");
  }
}
