/*
 * Moves the eyes of each registered AnimatorEyeMovement every frame. They aim at the closest
 * speaking avatar head within an angle limit, or at the local head when the local microphone is
 * speaking and that head is at least as close. Add and Remove go through the singleton instance
 * and do nothing when it is absent. Each entry pairs the eyes with their avatar's head transform
 * and voice, and Update runs two timers per entry: one for saccade offsets and one for picking a
 * new target. The local head is captured at Start and again on each Avatars.LocalSet event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensatra.Audio;
using Zensatra.Avatars;
using Zensatra.Avatars.Behaviours;
using Zensatra.Managers;
using Zensatra.Protocol.Proto;
using UnityEngine;
using Avatar = Zensatra.Avatars.Avatar;
using BodyPart = Zensatra.Protocol.Proto.Avatar.BodyPart;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Systems.Utils
{
    [InstantiateOnStart]
    public class EyeMovementSystem : ZensatraManager<EyeMovementSystem>
    {
        private List<EyeComponent> components = new List<EyeComponent>();

        /// <summary>
        /// Head transform of the local avatar. While it is null, GetClosestVisibleSpeaker returns
        /// null for every entry, so all eyes look in random directions.
        /// </summary>
        private Transform local;
        
        private bool localSpeaking => Zensatra.Audio.Microphone.Speaking;

        private void Start()
        {
            // Covers a local avatar that was set before this system subscribed to LocalSet in
            // OnEnable.
            if (Avatars.Avatars.Local != null)
                OnLocalAvatarSet();
        }

        private void OnEnable()
        {
            Avatars.Avatars.LocalSet += OnLocalAvatarSet;
        }

        private void OnDisable()
        {
            Avatars.Avatars.LocalSet -= OnLocalAvatarSet;
        }

        private void OnLocalAvatarSet()
        {
            var localBodyPart = Avatars.Avatars.TryGetLocalBodyPart(BodyPart.Head);
            if (localBodyPart)
                local = localBodyPart.transform;
        }

        private void Update()
        {
            var deltaTime = Time.deltaTime;
            for (var i = 0; i < components.Count; i++)
            {
                var component = components[i];
                var eyes = component.eyes;
                if (eyes.TimeToUpdateSaccades <= 0f)
                {
                    eyes.UpdateSaccadeOffset();
                    // A new saccade offset is taken at a random interval of 0.5 to 2 seconds.
                    eyes.TimeToUpdateSaccades = UnityEngine.Random.Range(0.5f, 2f);
                }
                else eyes.TimeToUpdateSaccades -= deltaTime;

                if (eyes.TimeToUpdateTarget <= 0f)
                {
                    component.target = GetClosestVisibleSpeaker(component);
                    // A found target is kept for one second even if it stops speaking. With no
                    // target the timer stays at or below zero, so the search repeats every frame.
                    if (component.target != null)
                        eyes.TimeToUpdateTarget = 1f;
                }
                else eyes.TimeToUpdateTarget -= deltaTime;

                // If no speaker detected, face random direction
                if (component.target != null)
                {
                    eyes.LookAt(component.target.position);
                }
                else
                {
                    eyes.LookAtRandomDirection();
                }

                // EyeComponent is a struct, so the modified copy must be stored back or the new
                // target is lost. The eyes timers persist regardless, because eyes is a component
                // reference.
                components[i] = component;
            }
        }

        private void AddInternal(AnimatorEyeMovement eyeMovement)
        {
            var avatar = eyeMovement.GetComponentInParent<Zensatra.Avatars.Avatar>();
            if (avatar != null)
            {
                var avatarBodyPart = avatar.TryGetBodyPart(BodyPart.Head);
                if (avatarBodyPart)
                    components.Add(new EyeComponent()
                    {
                        head = avatarBodyPart.transform,
                        voice = avatar.GetComponentInChildren<VoiceBehaviour>(),
                        eyes = eyeMovement
                    });
            }
        }

        private void RemoveInternal(AnimatorEyeMovement eyeMovement)
        {
            // When nothing matches, FirstOrDefault yields a default struct and Remove finds no
            // equal entry, so the list stays unchanged.
            var component = components.FirstOrDefault(c => c.eyes == eyeMovement);
            components.Remove(component);
        }

        private Transform GetClosestVisibleSpeaker(EyeComponent component)
        {
            if (local == null) 
                return null;
            
            var myPosition = component.head.position;
            
            var closest = components
                .Where(c => c.head != component.head && c.voice && c.voice.Speaking 
                                                     && IsWithinAngleLimit(component.head, c.head.position, c.eyes.EyeRotationLimit))
                .Select(c => c.head)
                .OrderBy(t => Vector3.Distance(t.position, myPosition))
                .FirstOrDefault();
            
            if (localSpeaking && closest)
            {
                // check that local is closer than closest
                if (Vector3.Distance(myPosition, local.position) <= Vector3.Distance(myPosition, closest.position))
                    return local;
                
                return closest;
            }
            
            if (closest)
                return closest;
            
            if (localSpeaking)
                return this.local;
            
            return null;
        }
        
        private static bool IsWithinAngleLimit(Transform transform, Vector3 target, float limit)
        {
            var dir = Vector3.Normalize(transform.InverseTransformPoint(target));
            // In head-local space the normalised z is the cosine of the angle from the forward
            // axis, so acos gives that angle. A target straight ahead gives 0°, one directly to
            // the side gives 90°, and the test is strictly less than the limit.
            return Mathf.Acos(dir.z) * Mathf.Rad2Deg < limit;
        }

        public static void Add(AnimatorEyeMovement eyeMovement)
        {
            if (Instance)
                Instance.AddInternal(eyeMovement);
        }

        public static void Remove(AnimatorEyeMovement eyeMovement)
        {
            if (Instance)
                Instance.RemoveInternal(eyeMovement);
        }
        
        /// <summary>
        /// A value type kept in the list; Update reads a copy and writes it back.
        /// </summary>
        private struct EyeComponent
        {
            public Transform head;
            public Transform target;
            public VoiceBehaviour voice;
            public AnimatorEyeMovement eyes;
        }
    }
}
