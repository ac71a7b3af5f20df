/*
 * Carries a named boolean over the session. Trigger sends it, and each received Bool Invoke with
 * the same name, addressed to all clients or to this one, fans the value out to several
 * UnityEvents in different forms. On session ready it subscribes and, unless the name starts with
 * "Server.", asks for the current value. TriggerSelf makes the sender fire its own events before
 * sending.
 */
using System;
using Zensatra.Managers;
using Zensatra.Protocol;
using Message = Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using UnityEngine;
using UnityEngine.Events;
using Trigger = Zensatra.Protocol.Proto.Trigger;

namespace Zensatra.Network.Handlers
{
    public class NetworkTriggerBool : MonoBehaviour, INetworkTrigger
    {
        public string Name = "";
        /// <summary>
        /// Passed with each value to OnTargetedBoolTrigger as its first argument.
        /// </summary>
        public string TargetParameterName;
        /// <summary>
        /// When set, Trigger(bool) fires this component's events locally before sending; the
        /// targeted overload ignores it.
        /// </summary>
        public bool TriggerSelf;
        public UnityEvent OnBoolTriggerTrue;
        public UnityEvent OnBoolTriggerFalse;
        public BoolEvent OnBoolTrigger;
        public BoolEvent OnBoolTriggerNot;
        public BoolEventAsString OnBoolTriggerAsString;
        public BoolEventAsInt OnBoolTriggerAsInt;
        public TargetedBoolEvent OnTargetedBoolTrigger;

        /// <summary>
        /// Concrete subclasses of the generic UnityEvents, so Unity can serialize them and show
        /// them in the inspector.
        /// </summary>
        [Serializable]
        public class BoolEvent : UnityEvent<bool>{};

        [Serializable]
        public class BoolEventAsString : UnityEvent<string>{};

        [Serializable]
        public class BoolEventAsInt : UnityEvent<int>{};

        [Serializable]
        public class TargetedBoolEvent : UnityEvent<string, bool>{};

        private void Start()
        {
            SessionClient.Instance?.OnReady(() =>
            {
                SessionClient.Instance.ListenReliable<Trigger>(Message.Trigger.Invoke, Invoke);
                // Names starting with "Server." skip the initial-value request.
                if(!Name.StartsWith("Server."))
                    SessionClient.Instance.SendReliable(Message.Trigger.Request, new Trigger()
                    { Name = Name, Type = TriggerType.Bool, Bool = false, SourceId = SessionClient.Instance.ClientId}); // Request initial value
            });
        }

        private void OnDestroy()
        {
            // The session's dispatch would otherwise keep calling this destroyed component.
            if (SessionClient.HasInstance)
                SessionClient.Instance.RemoveListenerReliable<Trigger>(Message.Trigger.Invoke, Invoke);
        }

        private void Invoke(Trigger trigger)
        {
            if(this == null) return; // Component destroyed; ignore messages still routed here.
            // Type must be Bool, so NetworkTrigger messages with the same name are ignored here,
            // and the reverse.
            if(trigger?.Name == Name && (trigger?.TargetId == 0 || trigger?.TargetId == SessionClient.Instance?.ClientId)
                                     && trigger?.Type == TriggerType.Bool)
                OnTriggerReceived(trigger.Bool);
        }

        /// <summary>
        /// Example for true: OnBoolTriggerTrue fires, then OnBoolTrigger(true),
        /// OnBoolTriggerNot(false), OnBoolTriggerAsInt(1), OnBoolTriggerAsString("True") and
        /// OnTargetedBoolTrigger(TargetParameterName, true); false runs OnBoolTriggerFalse and the
        /// opposite values.
        /// </summary>
        private void OnTriggerReceived(bool value)
        {
            if(value) OnBoolTriggerTrue?.Invoke();
            else OnBoolTriggerFalse?.Invoke();
            OnBoolTrigger?.Invoke(value);
            OnBoolTriggerNot?.Invoke(!value);
            OnBoolTriggerAsInt?.Invoke(value?1:0);
            OnBoolTriggerAsString?.Invoke(value.ToString());
            OnTargetedBoolTrigger?.Invoke(TargetParameterName, value);
        }

        /// <summary>
        /// Same as Trigger(bool), under a name without overloads.
        /// </summary>
        public void TriggerBool(bool value)
        {
            Trigger(value);
        }

        public void Trigger(bool value)
        {
            if(TriggerSelf) OnTriggerReceived(value);
            SessionClient.Instance.SendReliable(Message.Trigger.Invoke, new Trigger()
            { Name = Name, Type = TriggerType.Bool, Bool = value, SourceId = SessionClient.Instance?.ClientId ?? 0, TargetId = 0 });
        }

        /// <summary>
        /// Sent only to targetId, and never fires locally, even with TriggerSelf set.
        /// </summary>
        public void Trigger(uint targetId, bool value)
        {
            SessionClient.Instance.SendReliable(Message.Trigger.Invoke, new Trigger()
            { Name = Name, Type = TriggerType.Bool, Bool = value, SourceId = SessionClient.Instance?.ClientId ?? 0, TargetId = targetId });
        }

        /// <summary>
        /// Fires the events with the given value without sending anything.
        /// </summary>
        public void TestListener(bool value)
        {
            OnTriggerReceived(value);
        }

        public string GetName()
        {
            return Name;
        }

        public void SetName(string name)
        {
            Name = name;
        }
    }
}
