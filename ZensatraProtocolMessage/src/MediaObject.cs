/*
 * Names the one media-object message, whose payload is the nested proto type UpdateDocument under
 * Proto.MediaObject.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;

namespace Zensatra.Protocol.Message {
  public static class MediaObject {
    public static readonly MessageName<Zensatra.Protocol.Proto.MediaObject.UpdateDocument> UpdateDocument = new MessageName<Zensatra.Protocol.Proto.MediaObject.UpdateDocument>("MediaObject.UpdateDocument");
  }
}
