/*
 * Routes avatar event reads and writes to one handler per protocol event type. Add subscribes an
 * avatar's GetEventHandler and SetEventHandler delegates to the two static dispatchers, and Remove
 * detaches the same method groups. Each dispatcher looks up the handler for the requested type and
 * passes the body part and event through. The table is built once, so a single handler instance
 * per type serves every avatar.
 */
using System.Collections.Generic;
using Zensatra.Protocol.Proto;
using UnityEngine;
using EventType = Zensatra.Protocol.Proto.Avatar.EventType;

namespace Zensatra.Avatars.Events
{
    public static class AvatarEvents
    {
        /// <summary>
        /// An event type absent from this table is not an error: gets report false with a null
        /// event, and sets skip straight to the callback.
        /// </summary>
        private static readonly Dictionary<EventType, EventHandler> handlers = new Dictionary<EventType, EventHandler>
        {
            { EventType.Transform, new TransformEventHandler() },
            { EventType.Visibility, new VisibilityEventHandler() },
            { EventType.Handgesture, new HandGestureEventHandler() },
            { EventType.Identity, new IdentityEventHandler() },
            { EventType.Tool, new ToolEventHandler() }
        };
    
        private static bool OnGetEventHandler(EventType type, AvatarBodyPart bodyPart, out Zensatra.Protocol.Proto.Avatar.Event @event)
        {
            @event = null;
            handlers.TryGetValue(type, out var handler);
            if (handler == null)
            {
                return false;
            }
            return handler.GetEvent(bodyPart, out @event);
        }
    
        private static void OnSetEventHandler(EventType type, AvatarBodyPart bodyPart, Zensatra.Protocol.Proto.Avatar.Event @event, System.Action callback)
        {
            handlers.TryGetValue(type, out var handler);
            if (handler != null)
            {
                handler.SetEvent(bodyPart, @event);
            }
            // The callback runs whether or not a handler was found.
            callback?.Invoke();
        }

        public static void Add(Avatar avatar)
        {
            avatar.GetEventHandler += OnGetEventHandler;
            avatar.SetEventHandler += OnSetEventHandler;
        }
    
        public static void Remove(Avatar avatar)
        {
            avatar.GetEventHandler -= OnGetEventHandler;
            avatar.SetEventHandler -= OnSetEventHandler;
        }
    }
}
