/*
 * Names the 2D drawing messages, each tying a "Drawing2D."-prefixed string to a Proto type.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;
#pragma warning disable 1591
#pragma warning disable 0219

namespace Zensatra.Protocol.Message
{
    public static class Drawing2D
    {
        public static readonly MessageName<Zensatra.Protocol.Proto.Drawing2D> Request = new MessageName<Zensatra.Protocol.Proto.Drawing2D>("Drawing2D.Request");
        public static readonly MessageName<Zensatra.Protocol.Proto.Drawing2D> Response = new MessageName<Zensatra.Protocol.Proto.Drawing2D>("Drawing2D.Response");
        /// <summary>
        /// Only AddStroke carries a single Drawing2DStroke; Request, Response and Clear all carry
        /// the whole Proto Drawing2D.
        /// </summary>
        public static readonly MessageName<Drawing2DStroke> AddStroke = new MessageName<Drawing2DStroke>("Drawing2D.AddStroke");
        public static readonly MessageName<Zensatra.Protocol.Proto.Drawing2D> Clear = new MessageName<Zensatra.Protocol.Proto.Drawing2D>("Drawing2D.Clear");

    }
}
