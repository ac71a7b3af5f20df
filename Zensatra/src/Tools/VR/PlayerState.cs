/*
 * Declares the navigation modes and a family of manipulator-facing interfaces. Each interface
 * extends IManipulatableObject, so every implementer reports whether it blocks grabbing. The
 * interfaces split interaction into start and stop with a hit point, drag, hover enter and exit,
 * scroll delta, and focus gain and loss. A single object can implement several of them at once.
 */
using System;
using Zensatra.Tools.VR;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Zensatra.Tools.VR
{
    public enum NavigationMode{None, World, Tablet}
}

namespace Zensatra.Tools
{
    public interface IInteractiveObject : IManipulatableObject
    {
        /// <summary>
        /// Its bool result reports whether the interaction started, while stopping returns nothing.
        /// </summary>
        bool StartInteraction(Manipulator manipulator, Vector3 hitPoint);
        void StopInteraction(Manipulator manipulator, Vector3 hitPoint);
    }

    public interface IDraggableObject : IManipulatableObject
    {
        void ManipulatorDragged(Manipulator manipulator, Vector3 hitPoint);
    }

    public interface IHoverableObject : IManipulatableObject
    {
        void ManipulatorEntered(Manipulator manipulator);
        void ManipulatorExited(Manipulator manipulator);
    }

    public interface IScrollableObject : IManipulatableObject
    {
        /// <summary>
        /// The scroll delta is a Vector2, unlike the Vector3 hit points used by the other
        /// callbacks.
        /// </summary>
        void ManipulatorScrolled(Manipulator manipulator, Vector2 delta);
    }
    
    public interface IFocusableObject : IManipulatableObject
    {
        /// <summary>
        /// Focus is acquired with a hit point but lost with only the manipulator.
        /// </summary>
        void ManipulatorFocusAcquired(Manipulator manipulator, Vector3 hitPoint);
        void ManipulatorFocusLost(Manipulator manipulator);
    }

    public interface IManipulatableObject
    {
        bool GetBlocksGrab();
    }
}
