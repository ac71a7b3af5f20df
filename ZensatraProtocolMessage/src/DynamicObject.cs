/*
 * Holds the dynamic object message names, each pairing a "DynamicObject."-prefixed string with its
 * Proto type in a static readonly field.
 */
using Zensatra.MessageQueue;
using Zensatra.Protocol.Proto;
#pragma warning disable 1591
#pragma warning disable 0219

namespace Zensatra.Protocol.Message
{
    public static class DynamicObject
    {

        public static readonly MessageName<DynamicObjectAddRequest> AddRequest = new MessageName<DynamicObjectAddRequest>("DynamicObject.AddRequest");
        /// <summary>
        /// Inside this namespace, Proto.DynamicObject resolves to Zensatra.Protocol.Proto, while
        /// the plain name would mean this class.
        /// </summary>
        public static readonly MessageName<Proto.DynamicObject> AddResponse = new MessageName<Proto.DynamicObject>("DynamicObject.AddResponse");
        public static readonly MessageName<DynamicObjectRemoveRequest> RemoveRequest = new MessageName<DynamicObjectRemoveRequest>("DynamicObject.RemoveRequest");
        public static readonly MessageName<DynamicObjectRemoveResponse> RemoveResponse = new MessageName<DynamicObjectRemoveResponse>("DynamicObject.RemoveResponse");
        /// <summary>
        /// A list is asked for with a ClientIdentity and answered with DynamicObjects.
        /// </summary>
        public static readonly MessageName<ClientIdentity> ListRequest = new MessageName<ClientIdentity>("DynamicObject.ListRequest");
        public static readonly MessageName<DynamicObjects> ListResponse = new MessageName<DynamicObjects>("DynamicObject.ListResponse");
        /// <summary>
        /// Visibility has only a request name, bound to DynamicObjectVisibilityRequest.
        /// </summary>
        public static readonly MessageName<DynamicObjectVisibilityRequest> VisibilityRequest = new MessageName<DynamicObjectVisibilityRequest>("DynamicObject.VisibilityRequest");

    }
}
