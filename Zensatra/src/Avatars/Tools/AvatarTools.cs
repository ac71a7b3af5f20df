/*
 * Turns the local player's tool activity into avatar tool events for others. The static VRTools
 * left and right change events reach the per-hand handlers. Each handler moves the StateChange
 * subscription from the old tool to the new one and sends a Show event. Later state changes on the
 * held tool send Update events. Both paths build a ToolEvent in UpdateTool and send it through the
 * Avatar cached in Awake.
 */
using Zensatra.Protocol.Proto;
using Zensatra.Tools;
using Google.Protobuf;
using UnityEngine;

namespace Zensatra.Avatars.Tools
{
    /// <summary>
    /// Sends the local player's left and right tool changes and tool state changes to others as
    /// avatar tool events.
    /// </summary>
    [RequireComponent(typeof(Avatar))]
    public class AvatarTools : MonoBehaviour
    {
        private Avatar avatar;

        /// <summary>
        /// Each field holds the tool whose StateChange this component is subscribed to, and is what
        /// OnDisable unsubscribes from.
        /// </summary>
        private VRTool leftTool = null;
        private VRTool rightTool = null;

        private void Awake()
        {
            avatar = GetComponent<Avatar>();
        }

        private void OnEnable()
        {
            VRTools.LeftToolChanged += OnLeftToolChanged;
            VRTools.RightToolChanged += OnRightToolChanged;
        }

        private void OnDisable()
        {
            VRTools.LeftToolChanged -= OnLeftToolChanged;
            VRTools.RightToolChanged -= OnRightToolChanged;

            if(leftTool)
                leftTool.StateChange -= OnLeftToolStateChange;

            if(rightTool)
                rightTool.StateChange -= OnRightToolStateChange;
        }

        private void OnLeftToolStateChange()
        {
            UpdateTool(Protocol.Proto.Avatar.BodyPart.LeftHand, Protocol.Proto.Avatar.ToolEventType.Update, leftTool);
        }

        private void OnRightToolStateChange()
        {
            UpdateTool(Protocol.Proto.Avatar.BodyPart.RightHand, Protocol.Proto.Avatar.ToolEventType.Update, rightTool);
        }

        /// <summary>
        /// A null tool leaves leftTool as it was with its handler removed, so nothing is sent for
        /// it.
        /// </summary>
        private void OnLeftToolChanged(GameObject controller, VRTool tool)
        {
            if(leftTool != null) {
                leftTool.StateChange -= OnLeftToolStateChange;
            }

            // Show is sent once for the switch itself. After that, the new subscription sends an
            // Update for each state change of that tool.
            if(tool) {
                leftTool = tool;
                ToolChanged(Protocol.Proto.Avatar.BodyPart.LeftHand, tool);
                leftTool.StateChange += OnLeftToolStateChange;
            }
        }

        /// <summary>
        /// Mirrors the left-hand handler, including the case where a null tool keeps the previous
        /// reference unsubscribed.
        /// </summary>
        private void OnRightToolChanged(GameObject controller, VRTool tool)
        {
            if(rightTool != null) {
                rightTool.StateChange -= OnRightToolStateChange;
            }

            if(tool) {
                rightTool = tool;
                ToolChanged(Protocol.Proto.Avatar.BodyPart.RightHand, tool);
                rightTool.StateChange += OnRightToolStateChange;
            }
        }

        private void ToolChanged(Protocol.Proto.Avatar.BodyPart bodyPart, VRTool tool)
        {
            UpdateTool(bodyPart, Protocol.Proto.Avatar.ToolEventType.Show, tool);
        }

        private void UpdateTool(Protocol.Proto.Avatar.BodyPart bodyPart, Protocol.Proto.Avatar.ToolEventType type, VRTool tool)
        {
            // The tool is never null here, because callers pass only a non-null new tool or the
            // stored tool whose event fired.
            byte[] data = tool.GetToolUpdateEventData();
            // Data is left unset when the tool has no update bytes, and copied into a ByteString
            // otherwise.
            Protocol.Proto.Avatar.ToolEvent toolEvent = data == null ? 
            new Protocol.Proto.Avatar.ToolEvent { EventType = type, ToolType = tool.Type } : 
            new Protocol.Proto.Avatar.ToolEvent {
                EventType = type,
                ToolType = tool.Type,
                Data = ByteString.CopyFrom(data)
            };

            // The event sets only its Tool field, and the body part tells receivers which hand it
            // belongs to.
            avatar?.SetEvent(Protocol.Proto.Avatar.EventType.Tool, bodyPart, new Protocol.Proto.Avatar.Event { Tool = toolEvent }, false, false);
        }
    }
}
