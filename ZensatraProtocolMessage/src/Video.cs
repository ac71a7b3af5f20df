/*
 * Names the video request, response and update messages; all three carry the full Proto.Video
 * payload, written qualified because the bare Video means this class.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;

namespace Zensatra.Protocol.Message {
  public static class Video {
    public static readonly MessageName<Zensatra.Protocol.Proto.Video> Request  = new MessageName<Zensatra.Protocol.Proto.Video>("Video.Request");
    public static readonly MessageName<Zensatra.Protocol.Proto.Video> Response = new MessageName<Zensatra.Protocol.Proto.Video>("Video.Response");
    public static readonly MessageName<Zensatra.Protocol.Proto.Video> Update   = new MessageName<Zensatra.Protocol.Proto.Video>("Video.Update");
  }
}
