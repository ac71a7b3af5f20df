/*
 * Names the scene messages; the request carries a ClientIdentity payload, while the response and
 * change have their own scene types.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;

namespace Zensatra.Protocol.Message {
  public static class Scene {
    public static readonly MessageName<ClientIdentity> Request   = new MessageName<ClientIdentity>("Scene.Request");
    public static readonly MessageName<SceneResponse> Response   = new MessageName<SceneResponse>("Scene.Response");
    public static readonly MessageName<SceneChange> Change       = new MessageName<SceneChange>("Scene.Change");
  }
}
