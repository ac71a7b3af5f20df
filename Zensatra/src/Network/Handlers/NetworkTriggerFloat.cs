/*
 * Sends and receives named float triggers over the session's reliable channel. Once the session is
 * ready, Start subscribes Invoke to trigger-invoke messages. Unless the name starts with
 * "Server.", Start also sends a request message that carries zero. Invoke filters incoming
 * messages by name, target and type, and OnTriggerReceived passes the value to each assigned
 * UnityEvent in several forms. Trigger sends a value to all clients or to one client, and can fire
 * the local events first.
 */
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Protocol;
using Message = Zensatra.Protocol.Message;
using Proto = Zensatra.Protocol.Proto;
using Zensatra.Protocol.Proto;
using UnityEngine;
using UnityEngine.Events;

namespace Zensatra.Network.Handlers
{
    public class NetworkTriggerFloat : MonoBehaviour, INetworkTrigger
    {
        /// <summary>
        /// Compared for exact equality against each incoming trigger's name. Changing it with
        /// SetName after Start changes that filter, but the request already sent keeps the old
        /// name.
        /// </summary>
        public string Name = "";
        public string TargetParameterName;
        public bool TriggerSelf = false;
        public FloatEvent OnFloatTrigger;
        public FloatEventAsInt OnFloatTriggerAsRoundedInt;
        public FloatEventAsInt OnFloatTriggerAsFlooredInt;
        public FloatEventAsString OnFloatTriggerAsString;

        public TargetedFloatEvent OnTargetedFloatTrigger;

        private void Start() {
            // Instance is null-checked here, so with no session at Start no listener is ever added
            // and this component never reacts.
            ZensatraManager<SessionClient>.Instance?.OnReady(() =>
            {
                ZensatraManager<SessionClient>.Instance.ListenReliable<Proto.Trigger>(Message.Trigger.Invoke, Invoke);
                if(!Name.StartsWith("Server."))
                    ZensatraManager<SessionClient>.Instance.SendReliable(Message.Trigger.Request, new Proto.Trigger()
                    {
                        Name = Name,
                        Type = TriggerType.Float,
                        Float = 0f,
                        SourceId = ZensatraManager<SessionClient>.Instance.ClientId
                    });
            });
        }

        private void OnDestroy() {
            // The session's dispatch would otherwise keep calling this destroyed component.
            if (ZensatraManager<SessionClient>.HasInstance)
                ZensatraManager<SessionClient>.Instance.RemoveListenerReliable<Proto.Trigger>(Message.Trigger.Invoke, Invoke);
        }

        private void Invoke(Proto.Trigger trigger) {
            if (this == null) return; // Component destroyed; ignore messages still routed here.
            // A message passes when its name matches, its TargetId is 0 (sent to all) or equals
            // this client's id, and its type is Float. For example, TargetId 7 reaches only client
            // 7.
            if (trigger?.Name == Name && (trigger?.TargetId == 0 || trigger?.TargetId == ZensatraManager<SessionClient>.Instance?.ClientId) && trigger?.Type == TriggerType.Float) {
                OnTriggerReceived(trigger.Float);
            }
        }

        private void OnTriggerReceived(float value) {
            OnFloatTrigger?.Invoke(value);
            // Mathf.Round sends halves to the even integer, so 2.5 gives 2 and 3.5 gives 4.
            // FloorToInt turns -1.5 into -2.
            OnFloatTriggerAsRoundedInt?.Invoke((int)Mathf.Round(value));
            OnFloatTriggerAsFlooredInt?.Invoke(Mathf.FloorToInt(value));
            // ToString without a culture argument uses the current culture, so the decimal
            // separator can differ between machines.
            OnFloatTriggerAsString?.Invoke(value.ToString());
            OnTargetedFloatTrigger?.Invoke(TargetParameterName, value);
        }

        /// <summary>
        /// With TriggerSelf set, the local events fire before the message is sent, so listeners
        /// here see the value without waiting for a round trip.
        /// </summary>
        public void Trigger(float value) {
            if (TriggerSelf) {
                OnTriggerReceived(value);
            }
            ZensatraManager<SessionClient>.Instance.SendReliable(Message.Trigger.Invoke, new Proto.Trigger()
            {
                Name = Name,
                Type = TriggerType.Float,
                Float = value,
                SourceId = ZensatraManager<SessionClient>.Instance?.ClientId ?? 0,
                TargetId = 0,
            });
        }

        /// <summary>
        /// Sends only to the given client id and never fires the local events, whatever TriggerSelf
        /// says.
        /// </summary>
        public void Trigger(uint targetId, float value) {
            ZensatraManager<SessionClient>.Instance.SendReliable(Message.Trigger.Invoke, new Proto.Trigger()
            {
                Name = Name,
                Type = TriggerType.Float,
                Float = value,
                SourceId = ZensatraManager<SessionClient>.Instance?.ClientId ?? 0,
                TargetId = targetId,
            });
        }

        //For Inspector
        public void TestListener(float value) {
            // Fires the local events only; nothing is sent to the session.
            OnTriggerReceived(value);
        }

        public string GetName() => Name;
        public void SetName(string name) => Name = name;


        [System.Serializable] public class FloatEvent : UnityEvent<float> { }
        [System.Serializable] public class FloatEventAsInt : UnityEvent<int> { }
        [System.Serializable] public class FloatEventAsString : UnityEvent<string> { }
        [System.Serializable] public class TargetedFloatEvent : UnityEvent<string, float> { }
    }
}
