/*
 * Holds the active Input and forwards per-frame updates and position or rotation changes to it,
 * refreshing all transforms after each change. While no Input is set, these calls do nothing.
 */
using Zensatra.Avatars;
using Zensatra.Input;
using Zensatra.Protocol.Proto;
using UnityEngine;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Managers
{
    [AllowImplicitInstantiation]
    public class InputManager : ZensatraManager<InputManager>
    {
        public Input.Input Input { get; private set; }

        /// <summary>
        /// Null when the local avatar has no Root body part.
        /// </summary>
        public Transform CurrentRoot => Avatars.Avatars.TryGetLocalBodyPart(Protocol.Proto.Avatar.BodyPart.Root)?.transform;

        private void Update()
        {
            Input?.UpdateInput();
        }

        public void Reset()
        {
            Input?.Reset();
        }

        public void SetInput(Input.Input input)
        {
            // Copies the old input's root position and parent to the new input before switching,
            // so swapping input keeps the player in place.
            if (Input)
            {
                input.SetPosition(Input.RootPosition, Input.Parent);
                input.UpdateAllTransforms(true);
            }
            Input = input;
        }

        public void SetPosition(Vector3 position, Transform parent = null)
        {
            Input?.SetPosition(position, parent);
            Input?.UpdateAllTransforms(true);
        }

        public void SetRotation(Vector3 targetRotation)
        {
            Input?.SetRotation(targetRotation);
            Input?.UpdateAllTransforms(true);
        }

        public void Rotate(float angle)
        {
            Input?.Rotate(angle);
            Input?.UpdateAllTransforms(true);
        }
    }
}
