/*
 * Defines the asset message names, each a fixed dotted string bound to a Proto message type
 * through MessageName.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;
#pragma warning disable 1591
#pragma warning disable 0219

namespace Zensatra.Protocol.Message
{
    public static class Asset
    {
            /// <summary>
            /// All three names carry the same Proto Asset type, written fully qualified because a
            /// plain Asset here means this class.
            /// </summary>
            public static readonly MessageName<Zensatra.Protocol.Proto.Asset> Request = new MessageName<Zensatra.Protocol.Proto.Asset>("Asset.Request");
            public static readonly MessageName<Zensatra.Protocol.Proto.Asset> Response = new MessageName<Zensatra.Protocol.Proto.Asset>("Asset.Response");
            public static readonly MessageName<Zensatra.Protocol.Proto.Asset> Update = new MessageName<Zensatra.Protocol.Proto.Asset>("Asset.Update");
    }
}
