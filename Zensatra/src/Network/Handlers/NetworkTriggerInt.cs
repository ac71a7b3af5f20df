/*
 * Sends and receives named int triggers over the session's reliable channel. Once the session is
 * ready, Start subscribes Invoke to trigger-invoke messages. Unless the name starts with
 * "Server.", Start also sends a request message that carries zero. Invoke keeps only Int messages
 * aimed at everyone or at this client, and OnTriggerReceived passes the value on as an int, a
 * bool, a float and a string. The Trigger overloads send values to all clients or to one client,
 * and the float overloads round before sending.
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
    public class NetworkTriggerInt : MonoBehaviour, INetworkTrigger
    {
        /// <summary>
        /// Must equal the incoming trigger name exactly. Names beginning with "Server." skip the
        /// request that Start sends but still listen.
        /// </summary>
        public string Name = "";
        public string TargetParameterName;
        public bool TriggerSelf = false;
        public IntEvent OnIntTrigger;
        public IntEventAsBool OnIntTriggerAsBool;
        public IntEventAsFloat OnIntTriggerAsFloat;
        public IntEventAsString OnIntTriggerAsString;

        public TargetedIntEvent OnTargetedIntTrigger;

        // Start is called before the first frame update
        private void Start() {
            // Without a session instance at Start, OnReady is never reached, so no listener is
            // added and no request is sent.
            ZensatraManager<SessionClient>.Instance?.OnReady(() =>
            {
                ZensatraManager<SessionClient>.Instance.ListenReliable<Proto.Trigger>(Message.Trigger.Invoke, Invoke);
                if(!Name.StartsWith("Server."))
                    ZensatraManager<SessionClient>.Instance.SendReliable(Message.Trigger.Request, new Proto.Trigger()
                    {
                        Name = Name,
                        Type = TriggerType.Int,
                        Int = 0,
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
            // Requires a matching name, a TargetId of 0 or this client's id, and type Int. A Float
            // message with the same name is ignored.
            if (trigger?.Name == Name && (trigger?.TargetId == 0 || trigger?.TargetId == ZensatraManager<SessionClient>.Instance?.ClientId) && trigger?.Type == TriggerType.Int) {
                OnTriggerReceived(trigger.Int);
            }
        }

        private void OnTriggerReceived(int value) {
            OnIntTrigger?.Invoke(value);
            // Any nonzero value, negative ones included, reads as true; only 0 gives false.
            OnIntTriggerAsBool?.Invoke(value != 0);
            // The int widens to float implicitly. Above 2^24 precision drops, so 16777217 arrives
            // as 16777216.
            OnIntTriggerAsFloat?.Invoke(value);
            OnIntTriggerAsString?.Invoke(value.ToString());
            OnTargetedIntTrigger?.Invoke(TargetParameterName, value);
        }

        /// <summary>
        /// With TriggerSelf set, the local events fire first. The message then goes to all clients
        /// with TargetId 0.
        /// </summary>
        public void Trigger(int value) {
            if (TriggerSelf) {
                OnTriggerReceived(value);
            }
            ZensatraManager<SessionClient>.Instance.SendReliable(Message.Trigger.Invoke, new Proto.Trigger()
            {
                Name = Name,
                Type = TriggerType.Int,
                Int = value,
                SourceId = ZensatraManager<SessionClient>.Instance?.ClientId ?? 0,
                TargetId = 0,
            });
        }
        
        public void Trigger(float value) {
            // Rounds once, before both the local events and the message, so every receiver gets
            // the same int. Mathf.RoundToInt sends halves to the even integer, so 2.5 becomes 2
            // and 3.5 becomes 4.
            int rounded = Mathf.RoundToInt(value);
            if (TriggerSelf) {
                OnTriggerReceived(rounded);
            }
            ZensatraManager<SessionClient>.Instance.SendReliable(Message.Trigger.Invoke, new Proto.Trigger()
            {
                Name = Name,
                Type = TriggerType.Int,
                Int = rounded,
                SourceId = ZensatraManager<SessionClient>.Instance?.ClientId ?? 0,
                TargetId = 0,
            });
        }

        /// <summary>
        /// Addressed to one client id only. The local events never fire here, even with TriggerSelf
        /// set.
        /// </summary>
        public void Trigger(uint targetId, int value) {
            ZensatraManager<SessionClient>.Instance.SendReliable(Message.Trigger.Invoke, new Proto.Trigger()
            {
                Name = Name,
                Type = TriggerType.Int,
                Int = value,
                SourceId = ZensatraManager<SessionClient>.Instance?.ClientId ?? 0,
                TargetId = targetId,
            });
        }
        
        public void Trigger(uint targetId, float value) {
            // Rounds the same way as the untargeted float overload, but only the target receives
            // the value and local events never fire.
            ZensatraManager<SessionClient>.Instance.SendReliable(Message.Trigger.Invoke, new Proto.Trigger()
            {
                Name = Name,
                Type = TriggerType.Int,
                Int = Mathf.RoundToInt(value),
                SourceId = ZensatraManager<SessionClient>.Instance?.ClientId ?? 0,
                TargetId = targetId,
            });
        }

        //For Inspector
        public void TestListener(int value) {
            // Fires the local events only; nothing is sent.
            OnTriggerReceived(value);
        }

        public string GetName() => Name;
        public void SetName(string name) => Name = name;


        [System.Serializable] public class IntEvent : UnityEvent<int> { }
        [System.Serializable] public class IntEventAsFloat : UnityEvent<float> { }
        [System.Serializable] public class IntEventAsBool : UnityEvent<bool> { }
        [System.Serializable] public class IntEventAsString : UnityEvent<string> { }
        [System.Serializable] public class TargetedIntEvent : UnityEvent<string, int> { }
    }
}
