/*
 * Base for hand-held VR tools. It records the id, body part and manipulator a tool is bound to and
 * raises events when that binding is made or cleared and when the component is destroyed.
 * Subclasses extend Activate and Deactivate while still calling the base versions, supply a Name
 * and optional update bytes, and use the helpers to toggle avatar hand visibility and send haptics
 * through VRTools by id.
 */
using Zensatra.JalnoRel.UI;
using Zensatra.Protocol.Proto.Avatar;
using System;
using UnityEngine;
using Event = Zensatra.Protocol.Proto.Avatar.Event;
using EventType = Zensatra.Protocol.Proto.Avatar.EventType;
using VisibilityEvent = Zensatra.Protocol.Proto.Avatar.VisibilityEvent;

namespace Zensatra.Tools
{
    public abstract class VRTool : MonoBehaviour
    {
        [Tooltip("Set for tools which are predefined in a controller.")]
        [SerializeField] private BodyPart bodyPart;

        [Tooltip("Set for tools which are predefined in a controller")]
        [SerializeField] private int id = -1;

        public Manipulator Manipulator { get; private set; }
        public BodyPart BodyPart { get { return bodyPart; } }

        /// <summary>
        /// Name of the VR tool component. Used in events.
        /// </summary>
        public abstract string Name { get; }

        public int Id { get { return id; } }

        public ToolType Type;

        public event Action Activated;
        public event Action Deactivated;
        public event Action Destroyed;
        public Action StateChange;

        /// <summary>
        /// A tool counts as active whenever its id is not -1, so an id set in the inspector makes
        /// it active before any Activate call.
        /// </summary>
        public bool Active { get { return id != -1; } }

        protected virtual void OnDestroy()
        {
            Destroyed?.Invoke();
        }

        public virtual void Activate(int id, BodyPart bodyPart, Manipulator manipulator)
        {
            this.id = id;
            this.bodyPart = bodyPart;
            Manipulator = manipulator;
            Activated?.Invoke();
        }

        public virtual void Deactivate()
        {
            // Resetting id makes Active false, which the Delete action in GrabbableVRToolBase
            // checks.
            id = -1;
            bodyPart = BodyPart.Undefined; 
            Manipulator = null;
            Deactivated?.Invoke();
        }

        protected void SetAvatarHandVisibility(bool visible)
        {
            // Only the two hands have a hide flag; other body parts still get the visibility event
            // below.
            if (BodyPart == BodyPart.LeftHand)
            {
                Hand.HideLeftToggle = !visible;
            }
            else if (BodyPart == BodyPart.RightHand)
            {
                Hand.HideRightToggle = !visible;
            }

            // The visibility change is also sent as a local avatar event for the same body part.
            Avatars.Avatars.SetLocalEvent(EventType.Visibility, BodyPart, new Event() { Visibility = new VisibilityEvent() { Visible = visible } }, false, true);
        }

        public virtual byte[] GetToolUpdateEventData()
        {
            // Null means there is no extra tool state; subclasses return their serialized
            // properties.
            return null;
        }

        public void SendHapticImpulse(uint channel, float amplitude, float duration)
        {
            // Routed through VRTools by this tool's Id, not by body part.
            VRTools.SendHapticImpulse(Id, channel, amplitude, duration);
        }
    }
}
