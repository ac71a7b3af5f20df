/*
 * Indexes the avatar's child body parts by type and routes event reads and writes for those parts
 * through subscribed handlers. Awake fills BodyParts once from the AvatarBodyPart components found
 * under the object, and every later lookup depends on that table. While enabled, the avatar is
 * registered with AvatarEvents. SetEvent hands the event to SetEventHandler together with a
 * Forward callback, and calling that callback raises Event. TryGetEvent asks GetEventHandler for
 * the current state of an event, and SetModel only stores the model type and data.
 */
using Zensatra.Avatars.Events;
using Zensatra.Protocol.Proto;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Avatars
{
    public class Avatar : MonoBehaviour
    {
        public Protocol.Proto.Avatar.ModelType ModelType { get; private set; }
        public IList<string> ModelData { get; private set; }

        #region Components

        /// <summary>
        /// Keyed by each body part's Type; when two children share a type, only the first one found
        /// is kept.
        /// </summary>
        public readonly Dictionary<Protocol.Proto.Avatar.BodyPart, AvatarBodyPart> BodyParts = new Dictionary<Protocol.Proto.Avatar.BodyPart, AvatarBodyPart>();

        #endregion

        #region Events

        public event Action<Protocol.Proto.Avatar.EventType, AvatarBodyPart, Protocol.Proto.Avatar.Event, Action> SetEventHandler;
        /// <summary>
        /// A custom delegate is needed because Action and Func cannot declare an out parameter.
        /// </summary>
        public delegate Output PreGetEventDelegate<EventType, BodyPart, Event, Output>(EventType type, BodyPart bodyPart, out Event @event);
        public event PreGetEventDelegate<Protocol.Proto.Avatar.EventType, AvatarBodyPart, Protocol.Proto.Avatar.Event, bool> GetEventHandler;

        public event Action<Protocol.Proto.Avatar.EventType, Protocol.Proto.Avatar.BodyPart, Protocol.Proto.Avatar.Event, bool /* buffered */> Event;

        private void Awake()
        {
            GetComponentsInChildren<AvatarBodyPart>().ForEach((b) =>
            {
                // A duplicate is logged and skipped, so the entry added first stays in the table.
                if (BodyParts.ContainsKey(b.Type))
                {
                    Debug.LogError($"Avatar: Duplicate BodyPart {b.Type} in {name}");
                    return;
                }
                
                BodyParts.Add(b.Type, b);
            });
        }
        
        private void OnEnable()
        {
            AvatarEvents.Add(this);
        }

        private void OnDisable()
        {
            AvatarEvents.Remove(this);
        }

        #endregion

        public void SetModel(Protocol.Proto.Avatar.ModelType type, IList<string> data)
        {
            ModelType = type;
            ModelData = data;
        }

        /// <summary>
        /// Sets an event and forwards it to the network
        /// </summary>
        public void SetEvent(Protocol.Proto.Avatar.EventType type, Protocol.Proto.Avatar.BodyPart bodyPart, Protocol.Proto.Avatar.Event @event, bool @internal, bool buffered = true)
        {
            if (!BodyParts.TryGetValue(bodyPart, out var part))
            {
                Debug.LogError($"Avatar.{name}: Missing BodyPart {bodyPart}, for setting event {@event}");
                return;
            }

            // Captures type, bodyPart, event and buffered, so a subscriber can raise Event later
            // without holding those values itself.
            void Forward()
            {
                Event?.Invoke(type, bodyPart, @event, buffered);
            }

            // When @internal is true, subscribers get null instead of Forward, so they have no way
            // to raise Event for this change.
            SetEventHandler?.Invoke(type, part, @event, @internal ? null : Forward); 
        }

        public bool TryGetEvent(Protocol.Proto.Avatar.EventType type, Protocol.Proto.Avatar.BodyPart bodyPart, out Protocol.Proto.Avatar.Event @event)
        {
            @event = null;

            if (!BodyParts.TryGetValue(bodyPart, out var part))
            {
                Debug.LogError($"Avatar.{name}: Missing BodyPart {bodyPart}, for getting event {type}");
                return false;
            }

            // With no subscriber this returns false and leaves the event null; with several
            // subscribers, the result and the out value come from the last one invoked.
            return GetEventHandler?.Invoke(type, part, out @event) ?? false;
        }

        public AvatarBodyPart TryGetBodyPart(Protocol.Proto.Avatar.BodyPart type)
        {
            // Returns null for a missing part and, unlike SetEvent and TryGetEvent, logs nothing.
            BodyParts.TryGetValue(type, out var bodyPart);
            return bodyPart;
        }
    }
}
