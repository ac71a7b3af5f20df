/*
 * Names the transform messages: four share the Proto.Transform payload and differ only by name,
 * while lock and unlock have payload types of their own.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;

namespace Zensatra.Protocol.Message {
  public static class Transform {
    public static readonly MessageName<Zensatra.Protocol.Proto.Transform> Request   = new MessageName<Zensatra.Protocol.Proto.Transform>("Transform.Request");
    public static readonly MessageName<Zensatra.Protocol.Proto.Transform> Response  = new MessageName<Zensatra.Protocol.Proto.Transform>("Transform.Response");
    public static readonly MessageName<Zensatra.Protocol.Proto.Transform> Update    = new MessageName<Zensatra.Protocol.Proto.Transform>("Transform.Update");
    /// <summary>
    /// SetParent takes the same payload type as Request, Response and Update, so code must match on
    /// this field rather than on the type to tell them apart.
    /// </summary>
    public static readonly MessageName<Zensatra.Protocol.Proto.Transform> SetParent = new MessageName<Zensatra.Protocol.Proto.Transform>("Transform.SetParent");
    public static readonly MessageName<LockTransform> Lock                      = new MessageName<LockTransform>("Transform.Lock");
    public static readonly MessageName<UnlockTransform> Unlock                  = new MessageName<UnlockTransform>("Transform.Unlock");
  }
}
