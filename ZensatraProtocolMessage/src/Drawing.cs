/*
 * Names the drawing messages, binding each "Drawing."-prefixed string to its Proto type.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;
#pragma warning disable 1591
#pragma warning disable 0219

namespace Zensatra.Protocol.Message
{
    public static class Drawing
    {

        /// <summary>
        /// Start and SetColor both use the full Proto Drawing, written fully qualified since a
        /// plain Drawing here means this class; Stop needs only an ObjectIdentity.
        /// </summary>
        public static readonly MessageName<Zensatra.Protocol.Proto.Drawing> Start = new MessageName<Zensatra.Protocol.Proto.Drawing>("Drawing.Start");
        public static readonly MessageName<ObjectIdentity> Stop = new MessageName<ObjectIdentity>("Drawing.Stop");
        public static readonly MessageName<DrawingUpdate> Update = new MessageName<DrawingUpdate>("Drawing.Update");
        public static readonly MessageName<Zensatra.Protocol.Proto.Drawing> SetColor = new MessageName<Zensatra.Protocol.Proto.Drawing>("Drawing.SetColor");
        /// <summary>
        /// DataRequest and DataResponse form a pair with separate request and response types.
        /// </summary>
        public static readonly MessageName<DrawingRequest> DataRequest = new MessageName<DrawingRequest>("Drawing.DataRequest");
        public static readonly MessageName<DrawingResponse> DataResponse = new MessageName<DrawingResponse>("Drawing.DataResponse");

    }
}
