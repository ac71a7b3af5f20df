/*
 * Publishes the local player's avatar to the session and answers requests about it. While enabled
 * it subscribes to the local avatar's events. Once the session is ready it listens for event
 * requests and model updates addressed to this client. Events flagged as buffered are coalesced
 * per body part and event type, then flushed by Update at a fixed interval; unbuffered events go
 * out at once. Every outgoing event is routed to the reliable or unreliable channel by its type,
 * and tool events by their tool event type. Full model snapshots are sent when the local avatar is
 * replaced, and on request after EnableGetModelMessages.
 */
using System.Collections.Generic;
using System.Linq;
using Zensatra.Avatars;
using Zensatra.Managers;
using Zensatra.Protocol;
using Message = Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using Zensatra.Systems.IK;
using Google.Protobuf.Collections;
using UnityEngine;
using Avatar = Zensatra.Protocol.Proto.Avatar;

namespace Zensatra.Network.Avatars
{
    public class LocalAvatar : MonoBehaviour
    {
        /// <summary>
        /// Key pairing a body part with an event type. As a struct with no custom equality, the
        /// HashSet compares instances field by field, so a repeated pair is stored only once.
        /// </summary>
        private struct ModelEvents
        {
            public Avatar.BodyPart bodyPart;
            public Avatar.EventType type;
        }
        
        /// <summary>
        /// Fixed set of twelve body part and event type pairs that GetModel looks up and bundles
        /// into every model snapshot. Pairs not listed here never appear in a snapshot.
        /// </summary>
        private readonly HashSet<ModelEvents> modelEvents;
        /// <summary>
        /// Latest buffered event per body part and event type, waiting for the next flush. It is
        /// null until the first buffered event arrives, and it is reset to null when a new local
        /// avatar is set, which drops anything pending.
        /// </summary>
        private Dictionary<Avatar.BodyPart, Dictionary<Avatar.EventType, Avatar.Event>> eventBuffer;
        /// <summary>
        /// Time.time after which Update may flush the buffer again. It starts at zero, so the first
        /// flush happens on the first frame that has a buffer.
        /// </summary>
        private float nextSendTime;
        
        /// <summary>
        /// Seconds between flushes. The constructor sets a default of 0.1, and a value serialized
        /// on the component replaces it when Unity loads the component.
        /// </summary>
        [Tooltip("Interval for sending avatar events.")] [SerializeField]
        private float EventSendInterval;

        private void Start()
        {
            // The listeners for event requests and model updates are registered in Initialize, and
            // only once the session client is ready.
            SessionClient.Instance.OnReady(Initialize, true);
        }

        private void OnEnable()
        {
            // These subscriptions are paired with the removals in OnDisable, so a disabled
            // component neither buffers nor sends events.
            Zensatra.Avatars.Avatars.LocalEvent += OnLocalEvent;
            Zensatra.Avatars.Avatars.LocalSet += OnLocalAvatarSet;
            Zensatra.Avatars.Avatars.LocalColorChanged += OnLocalColorChanged;
            Zensatra.Avatars.Avatars.LocalAssetChanged += OnLocalAssetChanged;
        }
        
        private void OnDisable()
        {
            Zensatra.Avatars.Avatars.LocalEvent -= OnLocalEvent;
            Zensatra.Avatars.Avatars.LocalSet -= OnLocalAvatarSet;
            Zensatra.Avatars.Avatars.LocalColorChanged -= OnLocalColorChanged;
            Zensatra.Avatars.Avatars.LocalAssetChanged -= OnLocalAssetChanged;
        }
        
        private void Update()
        {
            // Nothing is flushed before any buffered event has arrived or before the interval has
            // elapsed. Example with the 0.1 default: at Time.time 5.03 with nextSendTime 5.0 the
            // buffer is flushed, and the next flush waits until after 5.13.
            if (eventBuffer == null || Time.time <= nextSendTime)
            {
                return;
            }

            SendEvents();
            nextSendTime = Time.time + EventSendInterval;
        }

        /// <summary>
        /// Opt-in step: subscribes to model requests so other clients can ask for this avatar's
        /// snapshot, and pushes one snapshot right away.
        /// </summary>
        public void EnableGetModelMessages()
        {
            SessionClient.Instance.ListenReliable<ClientIdentity>(Message.Avatar.GetModel, GetModel);
            GetModel();
        }
        
        public LocalAvatar()
        {
            // Unity runs this when it creates the component, before Start or OnEnable. It only
            // fills in-memory defaults.
            modelEvents = new HashSet<ModelEvents>
            {
                new()
                {
                    bodyPart = Avatar.BodyPart.Head,
                    type = Avatar.EventType.Stateful
                },
                new()
                {
                    bodyPart = Avatar.BodyPart.Head,
                    type = Avatar.EventType.Temporal
                },
                new()
                {
                    bodyPart = Avatar.BodyPart.LeftHand,
                    type = Avatar.EventType.Temporal
                },
                new()
                {
                    bodyPart = Avatar.BodyPart.LeftHand,
                    type = Avatar.EventType.Trigger
                },
                new()
                {
                    bodyPart = Avatar.BodyPart.RightHand,
                    type = Avatar.EventType.Tool
                },
                new()
                {
                    bodyPart = Avatar.BodyPart.RightHand,
                    type = Avatar.EventType.Temporal
                },
                new()
                {
                    bodyPart = Avatar.BodyPart.RightHand,
                    type = Avatar.EventType.Trigger
                },
                new()
                {
                    bodyPart = Avatar.BodyPart.RightHand,
                    type = Avatar.EventType.Selector
                },
                new()
                {
                    bodyPart = Avatar.BodyPart.Tool,
                    type = Avatar.EventType.Tool
                },
                new()
                {
                    bodyPart = Avatar.BodyPart.Tool,
                    type = Avatar.EventType.Temporal
                },
                new()
                {
                    bodyPart = Avatar.BodyPart.Tool,
                    type = Avatar.EventType.Trigger
                },
                new()
                {
                    bodyPart = Avatar.BodyPart.Tool,
                    type = Avatar.EventType.Selector
                }
            };
            
            EventSendInterval = 0.1f;
        }
        
        private void Initialize()
        {
            // Both handlers check the ClientId in each message, so messages meant for other
            // clients are ignored.
            SessionClient.Instance.ListenReliable<Avatar.GetEvent>(Message.Avatar.GetEvent, GetEvent);
            SessionClient.Instance.ListenReliable<Avatar.Model>(Message.Avatar.SetModel, SetModel);
        }

        private void GetModel(ClientIdentity identity)
        {
            // Only requests naming this client trigger a snapshot. A null message compares as
            // client id 0.
            if((identity?.ClientId ?? 0) == SessionClient.Instance.ClientId)
            {
                GetModel();
            }
        }

        /// <summary>
        /// Builds a full snapshot from the local avatar's model type and data. It adds the current
        /// event for each pair in modelEvents that the avatar can supply, and silently skips pairs
        /// without one. The snapshot is sent reliably as SetModel, the same message SetModel
        /// listens for.
        /// </summary>
        private void GetModel()
        {
            var model = new Avatar.Model
            {
                ClientId = SessionClient.Instance.ClientId,
                Type = Zensatra.Avatars.Avatars.Local.ModelType,
            };
            
            model.Data.AddRange(Zensatra.Avatars.Avatars.Local.ModelData);
            
            modelEvents.ForEach(e =>
            {
                if (Zensatra.Avatars.Avatars.Local.TryGetEvent(e.type, e.bodyPart, out var modelEvent))
                {
                    model.Events.Add(new Avatar.SetEvent
                    {
                        ClientId = SessionClient.Instance.ClientId,
                        Type = e.type,
                        BodyPart = e.bodyPart,
                        Event = modelEvent
                    });
                }
            });
            
            SessionClient.Instance.SendReliable(Message.Avatar.SetModel, model);
        }

        private void SetModel(Avatar.Model model)
        {
            // Applies a model addressed to this client, but only when its data differs from what
            // the local avatar already holds. This way a snapshot echoed back unchanged does not
            // rebuild the avatar.
            if((model?.ClientId ?? 0) == SessionClient.Instance.ClientId)
            {
                // If there is no local avatar or no model data, the null-conditional chain yields
                // false and the model is applied.
                if (!(Zensatra.Avatars.Avatars.Local?.ModelData?.SequenceEqual(model.Data) ?? false))
                {
                    Zensatra.Avatars.Avatars.SetLocal(model.Type, model.Data);
                }
            }
        }
        
        private void GetEvent(Avatar.GetEvent get)
        {
            if((get?.ClientId ?? 0) == SessionClient.Instance.ClientId)
            {
                // A requested event is answered reliably whatever its type, bypassing the routing
                // in SendEvent. An event the avatar cannot supply is only logged.
                if (Zensatra.Avatars.Avatars.TryGetLocalEvent(get.Type, get.BodyPart, out var e))
                {
                    SendEventReliable(get.Type, get.BodyPart, e);
                }
                else
                {
                    Debug.LogError($"LocalAvatar::Initialize: Unexisting get event {get.Type} " +
                                   $"from avatar body part {get.BodyPart}");
                }
            }
        }

        private void OnLocalEvent(Avatar.EventType type, Avatar.BodyPart bodyPart, Avatar.Event @event, bool buffered)
        {
            // Buffered events are coalesced: each body part and event type keeps only its latest
            // event until the next flush. Example: three LeftHand Temporal events within one 0.1
            // second window result in a single send of the third one.
            if (buffered)
            {
                eventBuffer ??= new Dictionary<Avatar.BodyPart, Dictionary<Avatar.EventType, Avatar.Event>>();

                if (eventBuffer != null)
                {
                    if (!eventBuffer.TryGetValue(bodyPart, out var bufferedBodyPartEvents))
                    {
                        bufferedBodyPartEvents = new Dictionary<Avatar.EventType, Avatar.Event>();
                        eventBuffer.Add(bodyPart, bufferedBodyPartEvents);
                    }
            
                    if (bufferedBodyPartEvents.ContainsKey(type))
                    {
                        bufferedBodyPartEvents[type] = @event;
                    }
                    else
                    {
                        bufferedBodyPartEvents.Add(type, @event);
                    }
                }
            }
            else
            {
                // Unbuffered events skip the buffer and are routed immediately.
                SendEvent(type, bodyPart, @event);
            }
        }

        private void OnLocalAvatarSet()
        {
            // Each new local avatar gets an IK component set to produce. The buffer is then
            // cleared so that events recorded for the previous avatar are not flushed for the new
            // one.
            Zensatra.Avatars.Avatars.Local.gameObject.AddComponent<AvatarIK>().SetType(AvatarIK.AvatarIKType.Producer);
            eventBuffer = null;
            
            // When connected, the new model is announced at once; otherwise nothing is sent here.
            if (SessionClient.Instance.IsConnected)
            {
                GetModel();
            }
        }

        private void OnLocalColorChanged(AvatarFactory.ColorMutation mutation)
        {
            // Color changes are sent as an incremental mutation, serialized to JSON by
            // JsonUtility, rather than as a full snapshot. While disconnected the change is not
            // sent at all.
            if (SessionClient.Instance.IsConnected)
            {
                var message = new Avatar.ModelMutation
                {
                    ClientId = SessionClient.Instance.ClientId,
                    Type = Avatar.ModelMutationType.Color,
                    Data = JsonUtility.ToJson(mutation)
                };

                SessionClient.Instance.SendReliable(Message.Avatar.MutateModel, message);
            }
        }
        
        private void OnLocalAssetChanged(AvatarFactory.AssetMutation mutation)
        {
            // Same as the color path, but tagged as an asset mutation.
            if (SessionClient.Instance.IsConnected)
            {
                var message = new Avatar.ModelMutation
                {
                    ClientId = SessionClient.Instance.ClientId,
                    Type = Avatar.ModelMutationType.Asset,
                    Data = JsonUtility.ToJson(mutation)
                };
                
                SessionClient.Instance.SendReliable(Message.Avatar.MutateModel, message);
            }
        }

        private void SendEvents()
        {
            // Sends every buffered event through SendEvent, then empties each body part's map. The
            // body part keys stay in the outer dictionary, so eventBuffer stays non-null and
            // Update keeps flushing on schedule.
            eventBuffer?.ForEach(kvp =>
            {
                kvp.Value.ForEach(e => SendEvent(e.Key, kvp.Key, e.Value));
                kvp.Value.Clear();
            });
        }
        
        private void SendEvent(Avatar.EventType type, Avatar.BodyPart bodyPart, Avatar.Event @event)
        {
            // Temporal and Continuous events go unreliable, and Tool events are decided per tool
            // event. Every other type, including Stateful, Trigger and Selector, goes reliable.
            switch (type)
            {
                // These events are temporal and should be sent unreliably
                case Avatar.EventType.Temporal:
                case Avatar.EventType.Continuous:
                    SendEventUnreliable(type, bodyPart, @event);
                    break;
                // Tool events require a finer check of the tool event type. Some tool events may be reliable,
                // while others may be unreliable.
                case Avatar.EventType.Tool:
                    SendToolEvent(type, bodyPart, @event);
                    break;
                default:
                    // These events should be reliable.
                    SendEventReliable(type, bodyPart, @event);
                    break;
            }
        }

        private void SendToolEvent(Avatar.EventType type, Avatar.BodyPart bodyPart, Avatar.Event @event)
        {
            // Hide and Show go reliable and Update goes unreliable. Any other tool event type is
            // logged and not sent.
            switch (@event.Tool.EventType)
            {
                // Off/On tool events should be sent reliably to all clients
                case Avatar.ToolEventType.Hide:
                case Avatar.ToolEventType.Show:
                    SendEventReliable(type, bodyPart, @event);
                    break;
                // Stay tool events are temporal and should be sent unreliably
                case Avatar.ToolEventType.Update:
                    SendEventUnreliable(type, bodyPart, @event);
                    break;
                default:
                    Debug.LogError($"LocalAvatar::SendToolEvent: Unrecognized tool event type {@event.Tool.EventType}");
                    break;
            }
        }

        private void SendEventReliable(Avatar.EventType type, Avatar.BodyPart bodyPart, Avatar.Event @event)
        {
            // Both send methods drop the event without error when the session is not ready. A
            // flushed event has already been cleared from the buffer by then, and nothing retries
            // it.
            if (SessionClient.Instance.IsReady)
            {
                SessionClient.Instance.SendReliable(Message.Avatar.SetReliableEvent, new Avatar.SetEvent
                {
                    ClientId = SessionClient.Instance.ClientId,
                    Type = type,
                    BodyPart = bodyPart,
                    Event = @event
                });
            }
        }
        
        /// <summary>
        /// Sends the same payload as SendEventReliable, but over the unreliable channel. It is
        /// public, so other code can send directly, past the buffer and the routing.
        /// </summary>
        public void SendEventUnreliable(Avatar.EventType type, Avatar.BodyPart bodyPart, Avatar.Event @event)
        {
            if (SessionClient.Instance.IsReady)
            {
                SessionClient.Instance.SendUnreliable(Message.Avatar.SetUnreliableEvent, new Avatar.SetEvent
                {
                    ClientId = SessionClient.Instance.ClientId,
                    Type = type,
                    BodyPart = bodyPart,
                    Event = @event
                });
            }
        }
    }
}
