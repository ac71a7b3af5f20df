/*
 * Carries named, valueless triggers over the session. Trigger sends an Invoke message, and every
 * received Invoke with the same name, an empty type and a target of 0 or this client fires
 * OnTrigger. Sending does not fire OnTrigger locally; TestListener fires it without the network.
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
    public class NetworkTrigger : MonoBehaviour, INetworkTrigger
    {
        public string Name = "";
        [SerializeField]
        public UnityEvent OnTrigger;

        private void Start()
        {
            // With no session instance, nothing is subscribed and the component never receives
            // triggers.
            SessionClient.Instance?.OnReady(() =>
            {
                SessionClient.Instance.ListenReliable<Trigger>(Message.Trigger.Invoke, Invoke);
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
            // TargetId 0 means every client; the name is compared on each message, so SetName
            // changes which triggers match.
            if(trigger?.Name == Name && (trigger?.TargetId == 0 || trigger?.TargetId == SessionClient.Instance?.ClientId)
                                     && trigger?.Type == TriggerType.Empty)
                OnTriggerReceived();
        }

        private void OnTriggerReceived()
        {
            OnTrigger?.Invoke();
        }

        public void Trigger()
        {
            // TargetId 0 addresses every client.
            SessionClient.Instance.SendReliable(Message.Trigger.Invoke, new Protocol.Proto.Trigger()
            { Name = Name, SourceId = SessionClient.Instance?.ClientId ?? 0, TargetId = 0 });
        }

        /// <summary>
        /// Addresses only the client whose ClientId equals targetId.
        /// </summary>
        public void Trigger(uint targetId)
        {
            SessionClient.Instance.SendReliable(Message.Trigger.Invoke, new Protocol.Proto.Trigger()
            { Name = Name, SourceId = SessionClient.Instance?.ClientId ?? 0, TargetId = targetId });
        }

        public void TestListener()
        {
            OnTriggerReceived();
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
