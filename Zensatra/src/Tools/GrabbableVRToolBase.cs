/*
 * Shared behaviour for tools that rest in the scene as a model and, once activated on a
 * controller, follow its manipulator. Activation disables the grab colliders, hides the model and
 * the avatar hand, and subscribes to grip release, which hands the slot back to the default tool.
 * Deactivation undoes each of these steps before the base class clears the binding.
 */
using Zensatra.Input;
using Zensatra.Interfaces;
using Zensatra.Protocol.Proto.Avatar;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Tools
{
    public class GrabbableVRToolBase : VRTool, IObjectContext
    {
        [Tooltip("Model which is shown when the tool is not in users hand.")]
        [SerializeField] protected GameObject model;

        [Tooltip("Grab colliders which are disabled when the tool is in users hand.")]
        [SerializeField] private List<Collider> grabColliders;

        protected ControllerEvents events;

        public override string Name
        {
            get { return ""; }
        }

        protected virtual void Update()
        {
            // Only a bound tool has a Manipulator, so an unbound tool keeps its scene pose.
            if (Manipulator != null)
            {
                transform.position = Manipulator.transform.position;
                transform.rotation = Manipulator.transform.rotation;
            }
        }

        private void OnGripRelease()
        {
            VRTools.SetDefaultTool(Id);
        }

        public override void Activate(int id, BodyPart bodyPart, Manipulator manipulator)
        {
            base.Activate(id, bodyPart, manipulator);

            grabColliders.ForEach(c => c.enabled = false);

            // Subclasses subscribe to events after calling base.Activate, so it has to be assigned
            // here first.
            events = manipulator.GetComponent<ControllerEvents>();
            events.GripRelease += OnGripRelease;

            model.SetActive(false);
            SetAvatarHandVisibility(false);
            // Enabling the component lets Update follow the manipulator; Deactivate disables it
            // again.
            enabled = true;
        }

        public override void Deactivate()
        {
            // All of this runs before base.Deactivate resets the body part, which
            // SetAvatarHandVisibility below still needs.
            events.GripRelease -= OnGripRelease;

            grabColliders.ForEach(c => c.enabled = true);

            model.SetActive(true);
            SetAvatarHandVisibility(true);
            var toggle = events.GetComponent<IToggleControls>();
            toggle?.ResetTrigger();
            enabled = false;
            base.Deactivate();
        }

        public (string, Action) GetObjectContext()
        {
            return ("Delete", () =>
            {
                // The tool is deleted only while it is not bound to a controller.
                if (!Active)
                {
                    Destroy(this.gameObject);
                }
            });
        }
    }
}
