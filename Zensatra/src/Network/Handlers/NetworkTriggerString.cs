/*
 * Sends and receives named string triggers over the session's reliable channel. Start waits for
 * the session, then listens for trigger-invoke messages and requests the trigger unless its name
 * starts with "Server.". Invoke keeps only String messages addressed to everyone or to this
 * client. OnTriggerReceived always raises the string event, then raises the bool, int and float
 * events only when the text parses as that type. Trigger sends to all clients or to one client,
 * optionally firing locally first.
 */
using System.Globalization;
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Protocol;
using Message = Zensatra.Protocol.Message;
using Proto = Zensatra.Protocol.Proto;
using Zensatra.Protocol.Proto;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace Zensatra.Network.Handlers
{
    public class NetworkTriggerString : MonoBehaviour, INetworkTrigger
    {
        public string Name = "";
        public bool TriggerSelf = false;
        public StringEvent OnStringTrigger;
        /// <summary>
        /// FormerlySerializedAs lets Unity load Inspector wiring stored under the listed field name
        /// into this field.
        /// </summary>
        [FormerlySerializedAs("OntStringTriggerAsBool")]
        public StringEventAsBool OnStringTriggerAsBool;
        [FormerlySerializedAs("OntStringTriggerAsInt")]
        public StringEventAsInt OnStringTriggerAsInt;
        [FormerlySerializedAs("OntStringTriggerAsFloat")]
        public StringEventAsFloat OnStringTriggerAsFloat;


        // Start is called before the first frame update
        private void Start() {
            ZensatraManager<SessionClient>.Instance?.OnReady(() =>
            {
                ZensatraManager<SessionClient>.Instance.ListenReliable<Proto.Trigger>(Message.Trigger.Invoke, Invoke);
                // As in the other trigger types, a "Server." prefix skips the request; any other
                // name sends a request whose value is the empty string.
                if(!Name.StartsWith("Server."))
                    ZensatraManager<SessionClient>.Instance.SendReliable(Message.Trigger.Request, new Proto.Trigger()
                    {
                        Name = Name,
                        Type = TriggerType.String,
                        String = string.Empty,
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
            // Name, target (0 or this client's id) and String type must all match before any event
            // fires.
            if (trigger?.Name == Name && (trigger?.TargetId == 0 || trigger?.TargetId == ZensatraManager<SessionClient>.Instance?.ClientId) && trigger?.Type == TriggerType.String) {
                OnTriggerReceived(trigger.String);
            }
        }

        private void OnTriggerReceived(string value) {
            //To keep type agnostic:
            OnStringTrigger?.Invoke(value);
            // bool.TryParse ignores case and surrounding whitespace, so "TRUE" fires the bool
            // event. A null value fails every parse here and reaches only OnStringTrigger.
            if (bool.TryParse(value, out bool parsedBool)) {
                OnStringTriggerAsBool?.Invoke(parsedBool);
            }
            // int.TryParse uses the current culture. "42" fires the string, int and float events,
            // while "4.2" skips the int event.
            if (int.TryParse(value, out int parsedInt)) {
                OnStringTriggerAsInt?.Invoke(parsedInt);
            }
            // Parses with the invariant culture, so "1.5" reads the same on every locale.
            if (float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float parsedFloat)) {
                // AllowThousands means "1,000.5" parses as 1000.5 here, even though the int parse
                // above rejects the same text.
                OnStringTriggerAsFloat?.Invoke(parsedFloat);
            }
        }

        /// <summary>
        /// With TriggerSelf set, the local events and parsed variants fire before the message goes
        /// to all clients.
        /// </summary>
        public void Trigger(string value) {
            if (TriggerSelf) {
                OnTriggerReceived(value);
            }
            ZensatraManager<SessionClient>.Instance.SendReliable(Message.Trigger.Invoke, new Proto.Trigger()
            {
                Name = Name,
                Type = TriggerType.String,
                String = value,
                SourceId = ZensatraManager<SessionClient>.Instance?.ClientId ?? 0,
                TargetId = 0,
            });
        }

        /// <summary>
        /// Sent only to the given client id, with no local firing.
        /// </summary>
        public void Trigger(uint targetId, string value) {
            ZensatraManager<SessionClient>.Instance.SendReliable(Message.Trigger.Invoke, new Proto.Trigger()
            {
                Name = Name,
                Type = TriggerType.String,
                String = value,
                SourceId = ZensatraManager<SessionClient>.Instance?.ClientId ?? 0,
                TargetId = targetId,
            });
        }

        //For Inspector
        public void TestListener(string value) {
            // Runs the local events and parsing only; nothing is sent.
            OnTriggerReceived(value);
        }

        public string GetName() => Name;
        public void SetName(string name) => Name = name;


        [System.Serializable] public class StringEvent : UnityEvent<string> { }
        [System.Serializable] public class StringEventAsBool : UnityEvent<bool> { }
        [System.Serializable] public class StringEventAsInt : UnityEvent<int> { }
        [System.Serializable] public class StringEventAsFloat : UnityEvent<float> { }
    }
}
