/*
 * Switches an avatar between local and remote presentation. SetType turns on the objects in the
 * Local list when the Local flag is set and the objects in the Remote list when the Remote flag is
 * set, and turns the rest off. For a local avatar it also moves every renderer under the head body
 * part onto the first-person camera's local head layer. This step reads the Avatar component's
 * BodyParts, which is why that component is required.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Zensatra.Cameras;

namespace Zensatra.Avatars
{
    [RequireComponent(typeof(Avatar))]
    public class AvatarType : MonoBehaviour
    {
        [Flags]
        public enum AvatarTypeEnum
        {
            None   = 0,
            Local  = 1 << 0,
            Remote = 1 << 1,
            Both   = Local | Remote
        }

        public List<GameObject> Local;
        public List<GameObject> Remote;

        public void SetType(AvatarTypeEnum type)
        {
            // With Both, every listed object is active; with None, every one is inactive. Null
            // lists and null entries are skipped.
            Local?.ForEach(g => g?.SetActive((type & AvatarTypeEnum.Local) != AvatarTypeEnum.None));
            Remote?.ForEach(g => g?.SetActive((type & AvatarTypeEnum.Remote) != AvatarTypeEnum.None));

            if ((type & AvatarTypeEnum.Local) != AvatarTypeEnum.None)
            {
                UpdateLocalHeadLayer();
            }
        }

        private void UpdateLocalHeadLayer()
        {
            // Relies on Avatar.Awake having filled BodyParts already; if there is no head entry,
            // no layer changes.
            if (GetComponent<Avatar>().BodyParts.TryGetValue(Protocol.Proto.Avatar.BodyPart.Head, out AvatarBodyPart head))
            {
                foreach (Renderer renderer in head.GetComponentsInChildren<Renderer>())
                {
                    renderer.gameObject.layer = FirstPersonCamera.LocalHeadLayerMask;
                }
            }
        }
    }
}
