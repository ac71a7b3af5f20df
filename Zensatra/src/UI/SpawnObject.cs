/*
 * Instantiates ObjectToSpawn near the user and, if FunctionToInvoke is set, sends that message to
 * the new object. In KBAM mode under a parent tablet, Spawn hands off to SpawnRelativeToAvatar.
 * Otherwise it places the object at SpawnOffset in VRUI.SpawnTransform's local space and toggles
 * the tablet's visibility. Both SpawnRelativeToAvatar overloads fall back to world (0, 1.5, 0)
 * with no rotation when no local head body part is found.
 */
using Zensatra.JalnoRel.UI;
using Zensatra.Interfaces;
using Zensatra.Platforms;
using Zensatra.Protocol.Proto.Avatar;
using Zensatra.Tablet;
using Zensatra.UI.VR;
using Unity.Mathematics;
using UnityEngine;

namespace Zensatra.UI
{
    using Avatars;
    using JalnoRel.UI;

    public class SpawnObject : MonoBehaviour
    {
        public GameObject ObjectToSpawn;

        public string         FunctionToInvoke;
        public float3         SpawnOffset = math.float3(0, 0, 1);
        public float          SpawnDistance = 1.5f;
        public bool           UseHeadRotation;     

        public GameObject Spawn()
        {
            ITablet tablet = GetComponentInParent<ITablet>();
            if (tablet != null && tablet.GetMode() == TabletMode.KBAM)
            {
                return SpawnRelativeToAvatar();
            }
            else
            {
                // SpawnOffset is in the spawn transform's local space, so the default (0, 0, 1)
                // lands one unit along that transform's forward.
                var go = Instantiate(ObjectToSpawn, VRUI.SpawnTransform.TransformPoint(SpawnOffset), VRUI.SpawnTransform.rotation);

                // Special case for now - hide the tablet after creating an item spawned by the tablet:
                JalnoRel.UI.Tablet.ToggleVisibility();

                if (!string.IsNullOrEmpty(FunctionToInvoke))
                {
                    go.SendMessage(FunctionToInvoke);
                }

                return go;
            }
        }

        /// <summary>
        /// Spawn object relative to avatar's head position.
        /// </summary>
        public GameObject SpawnRelativeToAvatar()
        {
            Vector3 position = new Vector3(0, 1.5f, 0);
            Quaternion rotation = Quaternion.identity;

            AvatarBodyPart head = Avatars.TryGetLocalBodyPart(BodyPart.Head);
            if (head)
            {
                // Desktop or Embedded mode interaction:
                position = head.transform.position + head.transform.forward * SpawnDistance;
                // The forward step above includes head pitch, but x and z then get SpawnOffset
                // added in world axes, and y is replaced by head height plus SpawnOffset.y, so
                // looking up or down does not change the height. With the default offset and the
                // head at (0, 1.7, 0) facing +z, the object lands at (0, 1.7, 2.5).
                position.x = position.x + SpawnOffset.x;
                position.y = head.transform.position.y + SpawnOffset.y;
                position.z = position.z + SpawnOffset.z;
                // Keeps only the head's yaw so the object stands upright.
                rotation = Quaternion.Euler(new Vector3(0, head.transform.rotation.eulerAngles.y, 0));

                // With UseHeadRotation outside KBAM mode, the tablet's pose replaces the
                // head-based one, shifted by (-0.15, -0.1, -0.1) in the tablet's rotated frame. In
                // KBAM mode the full head rotation is used instead, and the object sits 0.5 ahead
                // and 0.07 above in head space.
                if (DesktopPlatform.CurrentMode != DesktopPlatform.Mode.KBAM)
                {
                    if (UseHeadRotation)
                    {
                        rotation = JalnoRel.UI.Tablet.GetRotation();
                        position = JalnoRel.UI.Tablet.GetPosition() + rotation * new Vector3(-0.15f, -0.1f, -0.1f);
                    }
                }
                else
                {
                    if (UseHeadRotation)
                    {
                        rotation = head.transform.rotation;
                        position = head.transform.position + rotation * new Vector3(0, 0.07f, 0.5f);
                    }
                }
            }

            GameObject go = Instantiate(ObjectToSpawn, position, rotation);

            if (!string.IsNullOrEmpty(FunctionToInvoke))
            {
                go.SendMessage(FunctionToInvoke);
            }

            return go;
        }

        /// <summary>
        /// Spawn object relative to avatar's head position.
        /// </summary>
        public GameObject SpawnRelativeToAvatar(Vector3 positionOffset, Vector3 rotationEulerOffset)
        {
            Vector3 position = new Vector3(0, 1.5f, 0);
            Quaternion rotation = Quaternion.identity;

            AvatarBodyPart head = Avatars.TryGetLocalBodyPart(BodyPart.Head);
            if (head)
            {
                // Both offsets are in head space: TransformVector rotates and scales
                // positionOffset by the head, and rotationEulerOffset is applied after the head
                // rotation.
                position = head.transform.position + head.transform.TransformVector(positionOffset);
                rotation = head.transform.rotation * Quaternion.Euler(rotationEulerOffset);
            }

            GameObject go = Instantiate(ObjectToSpawn, position, rotation);

            if (!string.IsNullOrEmpty(FunctionToInvoke))
            {
                go.SendMessage(FunctionToInvoke);
            }

            return go;
        }
    }
}
