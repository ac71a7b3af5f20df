/*
 * Translates between a body part's ToolVisualizationBehaviour and tool events. GetEvent snapshots
 * the visualizer's current tool as a Show event and attaches its data only when GetData returns
 * some. It reports false with a null event when the part has no visualizer. SetEvent dispatches on
 * the incoming tool event type to show, update or hide the visualizer.
 */
using Zensatra.Avatars.Behaviours;
using Zensatra.Protocol.Proto;
using UnityEngine;

namespace Zensatra.Avatars.Events
{
    public class ToolEventHandler : EventHandler
    {
        public override bool GetEvent(AvatarBodyPart bodyPart, out Zensatra.Protocol.Proto.Avatar.Event @event)
        {      
            
            var toolVisualizer = bodyPart.GetComponent<ToolVisualizationBehaviour>();

            // Unity's implicit bool conversion is false for a missing or destroyed component.
            if (toolVisualizer)
            {
                var data = toolVisualizer.GetData();
                
                // Outgoing events are always Show, so one snapshot lets a receiver both display
                // the tool and apply any data.
                var toolEvent = data == null
                    ? new Zensatra.Protocol.Proto.Avatar.ToolEvent()
                    {
                        EventType = Zensatra.Protocol.Proto.Avatar.ToolEventType.Show,
                        ToolType = toolVisualizer.Current
                    }
                    : new Zensatra.Protocol.Proto.Avatar.ToolEvent()
                    {
                        EventType = Zensatra.Protocol.Proto.Avatar.ToolEventType.Show,                                
                        Data = Google.Protobuf.ByteString.CopyFrom(data),
                        ToolType = toolVisualizer.Current
                    };
        
                @event = new Zensatra.Protocol.Proto.Avatar.Event() { Tool = toolEvent };
                return true;
            }
            @event = null;
            return false;
        }

        public override void SetEvent(AvatarBodyPart bodyPart, Zensatra.Protocol.Proto.Avatar.Event @event)
        {            
            var toolVisualizer = bodyPart.GetComponent<ToolVisualizationBehaviour>();
        
            // Events without a Tool field, and parts without a visualizer, are ignored silently.
            if(toolVisualizer && @event.Tool != null)
            {
                switch (@event.Tool.EventType)
                {
                    case Zensatra.Protocol.Proto.Avatar.ToolEventType.Show:
                        toolVisualizer.Show(@event.Tool.ToolType);
                        // Show runs before SetData, so the data is applied after the tool type has
                        // been shown.
                        if (@event.Tool.Data != null)
                            toolVisualizer.SetData(@event.Tool.ToolType, @event.Tool.Data.ToByteArray());
                        break;
                    // Update calls only SetData, never Show.
                    case Zensatra.Protocol.Proto.Avatar.ToolEventType.Update:
                        if (@event.Tool.Data != null)
                            toolVisualizer.SetData(@event.Tool.ToolType, @event.Tool.Data.ToByteArray());
                        break;
                    case Zensatra.Protocol.Proto.Avatar.ToolEventType.Hide:
                        toolVisualizer.Hide();
                        break;
                    // Unknown event types are logged and otherwise ignored.
                    default:
                        Debug.LogError($"ToolEventHandler: Unrecognized event {@event.Tool.EventType}");
                        break;
                }
            }
        }
    }
}
