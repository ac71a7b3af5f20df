/*
 * Opens a context menu for its GameObject on a right mouse click or when a manipulator starts an
 * interaction with it. The menu is built from every IObjectContext and IObjectContextMulti
 * component on the same object. In the manipulator case it is placed a short distance along the
 * ray from the hand toward the hit point, turned along the line from the first-person camera.
 * SetDisabled suppresses the menu without removing the components.
 */
using System.Collections.Generic;
using Zensatra.Cameras;
using Zensatra.JalnoRel;
using Zensatra.JalnoRel.UI;
using Zensatra.Interfaces;
using Zensatra.Platforms;
using Zensatra.Tools;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Zensatra.UI
{
    public class ObjectContext : MonoBehaviour, IPointerClickHandler, IInteractiveObject, IManipulatableObject
    {
        private readonly float distanceFromHand = .05f;
        private bool isDisabled;

        private void Awake()
        {
            isDisabled = false;
        }

       //  Allow / Disallow the object token to spawn context UI, return the current state
        public bool SetDisabled(bool disabled)
        {
            // Returns the value just assigned, which is the new disabled state.
            return isDisabled = disabled;
        }

        private bool ShowContext()
        {
           //  First check for context
            var availableActions = new Dictionary<string, System.Action>();

            var contexts = GetComponents<IObjectContext>();
            contexts.ForEach((c) =>
            {
                (string name, System.Action action) = c.GetObjectContext();
                // Entries with a null or empty name are skipped; Dictionary.Add throws if two
                // components offer the same name.
                if (!string.IsNullOrEmpty(name)) { availableActions.Add(name, action); }
            });

            var multiContexts = GetComponents<IObjectContextMulti>();
            multiContexts.ForEach((c) =>
            {
                (string name, System.Action action)[] objectContext = c.GetObjectContext();
                if (objectContext != null)
                {
                    objectContext.ForEach((a) =>
                    {
                        if (!string.IsNullOrEmpty(a.name)) { availableActions.Add(a.name, a.action); }
                    });
                }
            });

            // Actions are collected even when disabled; a disabled object, or one with no actions,
            // logs a warning and reports false.
            if (!isDisabled && availableActions.Count > 0)
            {
                var gameObjName = this.gameObject.name;
                Context.Show(gameObjName, this.gameObject, availableActions);
                return true;
            }
            else
            {
                Debug.LogWarning("ObjectContext::OpenContext: No available actions for " + gameObject.name);
                return false;
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                if (KBAMPlatform.CurrentMode == KBAMPlatform.Mode.Navigation)
                {
                    KBAMPlatform.ToggleMouselook();
                }
                ShowContext();
            }
        }

        public bool StartInteraction(Manipulator manipulator, Vector3 hitPoint)
        {
            bool showHandled = ShowContext();
            if (showHandled)
            {
                Transform handTransform = manipulator.RayOrigin;

                var handToContext = hitPoint - handTransform.position;
                // With the ray origin at (0,1,0) and a hit at (0,1,2), handToContext normalizes to
                // (0,0,1) and the menu spawns at (0,1,0.05).
                var spawnPosOnHand = handTransform.position + handToContext.normalized * distanceFromHand;
                Context.SetPosition(spawnPosOnHand);

                // The forward axis points from the camera through the spawn point, with world up
                // kept as up.
                Context.SetRotation(Quaternion.LookRotation(spawnPosOnHand - FirstPersonCamera.GetFirstPersonCameraTransform().position, Vector3.up));
            }
            return showHandled;
        }

        public void StopInteraction(Manipulator manipulator, Vector3 hitPoint)
        {
        }

        public bool GetBlocksGrab()
        {
            return false;
        }
    }
}
