/*
 * Declares the named message kinds for materials and their colours, each a shared static
 * MessageName that binds a "Material."-prefixed string to its payload type.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;

namespace Zensatra.Protocol.Message {
  public static class Material {
    /// <summary>
    /// The payload type is written in full because, inside this static class, the bare name
    /// Material refers to the class itself and not to the proto type.
    /// </summary>
    public static readonly MessageName<Zensatra.Protocol.Proto.Material> Request = new MessageName<Zensatra.Protocol.Proto.Material>("Material.Request");
    public static readonly MessageName<Zensatra.Protocol.Proto.Material> Response = new MessageName<Zensatra.Protocol.Proto.Material>("Material.Response");
    public static readonly MessageName<Zensatra.Protocol.Proto.Material> Update = new MessageName<Zensatra.Protocol.Proto.Material>("Material.Update");
    public static readonly MessageName<MaterialColor> ColorRequest = new MessageName<MaterialColor>("Material.ColorRequest");
    public static readonly MessageName<MaterialColor> ColorResponse = new MessageName<MaterialColor>("Material.ColorResponse");
    public static readonly MessageName<MaterialColor> ColorUpdate = new MessageName<MaterialColor>("Material.ColorUpdate");
  }
}
