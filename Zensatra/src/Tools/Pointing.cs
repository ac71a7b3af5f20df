/*
 * Turns a held controller into a laser pointer. While the trigger is down, each frame casts a ray
 * up to 100 units against HitMask from the avatar's LaserPointing transform, stretches the beam to
 * the hit distance and publishes distance and on state through PointerProperties. That property
 * fires StateChange on every write and is serialized as the update data. The manipulator is
 * disabled while pointing and enabled again on release.
 */
using Zensatra.Audio.Events;
using Zensatra.Avatars.Tools;
using Zensatra.Managers;
using Zensatra.Protocol.Proto.Avatar;
using Zensatra.Utils;
using UnityEngine;

namespace Zensatra.Tools
{
    public class Pointing : GrabbableVRToolBase
    {
        public LayerMask HitMask;
        public Renderer PointerRenderer;
        public string AudioEventLaserPointer;

        private Transform rayOrigin;
        private bool isPointerOn;

        public struct Properties
        {
            public float HitDistance;
            public bool IsPointerOn;
        }

        private Properties properties;

        public override string Name
        {
            get
            {
                return "Pointer";
            }
        }

        public Properties PointerProperties
        {
            get
            {
                return properties;
            }
            private set
            {
                properties = value;
                StateChange?.Invoke();
            }
        }

        public override void Activate(int id, BodyPart bodyPartType, Manipulator manipulator)
        {
            base.Activate(id, bodyPartType, manipulator);
            // Includes inactive children, so a disabled LaserPointing is still found; its renderer
            // then replaces the serialized PointerRenderer.
            var pointer = Avatars.Avatars.TryGetLocalBodyPart(BodyPart).GetComponentInChildren<LaserPointing>(true);

            if (pointer)
            {
                PointerRenderer = pointer.LaserRenderer;
                rayOrigin = pointer.transform;
                PointerRenderer.enabled = false;
            }

            // Subscribed after base.Activate, which sets events.
            events.TriggerDown += OnTriggerDown;
            events.TriggerUp += OnTriggerUp;
        }

        public override void Deactivate()
        {
            events.TriggerDown -= OnTriggerDown;
            events.TriggerUp -= OnTriggerUp;

            // Publishes an off state so that observers stop showing the beam.
            PointerProperties = new Properties { IsPointerOn = false, HitDistance = 0 };
            PointerRenderer.enabled = false;
            isPointerOn = false;
            base.Deactivate();
        }

        protected override void Update()
        {
            base.Update();
            if (isPointerOn)
            {
                // The ray starts at the laser transform's position and points along its forward
                // axis.
                Ray ray = new Ray(rayOrigin.position, rayOrigin.forward);

                if (Physics.Raycast(ray, out var hitInfo, 100, HitMask))
                {
                    // StateChange fires every frame while pointing, even when the distance is
                    // unchanged.
                    PointerProperties = new Properties { IsPointerOn = true, HitDistance = hitInfo.distance };

                    // Scaling the renderer's parent on z sets the beam length while keeping a
                    // 0.005 cross-section: a hit at 3.2 units gives scale (0.005, 0.005, 3.2).
                    PointerRenderer.transform.parent.localScale = new Vector3(0.005f, 0.005f, hitInfo.distance);
                }
                else
                {
                    // A miss reports the full 100-unit range.
                    PointerProperties = new Properties { IsPointerOn = true, HitDistance = 100.0f };

                    PointerRenderer.transform.parent.localScale = new Vector3(0.005f, 0.005f, 100f);
                }
            }
        }

        private void OnTriggerDown()
        {
            // Stays disabled while the beam is on; OnTriggerUp enables it again.
            Manipulator.enabled = false;
            ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(AudioEventLaserPointer, gameObject);

            isPointerOn = true;
            PointerRenderer.enabled = true;
        }

        private void OnTriggerUp()
        {
            Manipulator.enabled = true;
            isPointerOn = false;

            PointerProperties = new Properties { IsPointerOn = false, HitDistance = 0 };
            PointerRenderer.enabled = false;
        }

        public override byte[] GetToolUpdateEventData()
        {
            return PointerProperties.ToBytes();
        }
    }
}
