// Stand-in for Runtime Transform Gizmos (RTG: RTGApp, RTFocusCamera, RTGizmosEngine,
// MonoSingleton, ObjectTransformGizmo, Gizmo, GizmoSpace), written from this program's calls only.
// Gizmos keep their target, space, channels and restrictions; none is drawn, so none is dragged.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RTG
{
    /// <summary>
    /// Targets, spaces, channels and restrictions are only stored, and RefreshPositionAndRotation
    /// has an empty body, whereas Runtime Transform Gizmos moves the gizmo to its target object's
    /// pose there.
    /// </summary>
    public enum GizmoSpace { Global, Local }

    public class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        static T instance;
        public static T Get
        {
            get
            {
                if (instance == null) instance = new GameObject(typeof(T).Name).AddComponent<T>();
                return instance;
            }
        }
    }

    public class RTGApp : MonoBehaviour
    {
        public void SetEnable(bool enable) => enabled = enable;
    }

    public class RTFocusCamera : MonoBehaviour
    {
        public Camera TargetCamera { get; private set; }
        public void SetTargetCamera(Camera camera) => TargetCamera = camera;
    }

    public class RTGizmosEngine : MonoSingleton<RTGizmosEngine>
    {
        public Gizmo DraggedGizmo => null;
        public ObjectTransformGizmo CreateObjectMoveGizmo() => new ObjectTransformGizmo(new Gizmo(null));
        public ObjectTransformGizmo CreateObjectUniversalGizmo() => new ObjectTransformGizmo(new Gizmo(new UniversalGizmo()));
    }

    public class Gizmo
    {
        public Gizmo(UniversalGizmo universal) { UniversalGizmo = universal; }
        public UniversalGizmo UniversalGizmo { get; }
        public bool IsEnabled { get; private set; }
        public void SetEnabled(bool enabled) => IsEnabled = enabled;
    }

    public class UniversalGizmo
    {
        public class LookAndFeel
        {
            public bool ScMidCapVisible { get; private set; }
            public void SetScMidCapVisible(bool visible) => ScMidCapVisible = visible;
        }

        public LookAndFeel LookAndFeel3D { get; } = new LookAndFeel();
    }

    public class ObjectTransformGizmo
    {
        [Flags]
        public enum Channels { Position = 1, Rotation = 2, Scale = 4 }

        public class ObjectRestrictions
        {
            readonly bool[] canScale = { true, true, true };
            public void SetCanScaleAlongAxis(int axis, bool canScale) => this.canScale[axis] = canScale;
        }

        readonly Dictionary<GameObject, ObjectRestrictions> restrictions = new Dictionary<GameObject, ObjectRestrictions>();
        public ObjectTransformGizmo(Gizmo gizmo) { Gizmo = gizmo; }
        public Gizmo Gizmo { get; }
        public GameObject TargetObject { get; private set; }
        public GizmoSpace TransformSpace { get; private set; }
        public Channels TransformChannels { get; private set; }

        public void SetTargetObject(GameObject target) => TargetObject = target;
        public void SetTransformSpace(GizmoSpace space) => TransformSpace = space;
        public void SetTransformChannelFlags(Channels channels) => TransformChannels = channels;
        public void RegisterObjectRestrictions(GameObject target, ObjectRestrictions restrictions) => this.restrictions[target] = restrictions;
        public void RefreshPositionAndRotation() { }
    }
}
