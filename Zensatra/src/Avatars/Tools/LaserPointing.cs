/*
 * Pointer avatar tool whose state is a Pointing.Properties value: beam length and whether the
 * laser is on. GetData reports the stored length and the laser renderer's enabled state. SetData
 * ignores null data and otherwise applies both.
 */
using Zensatra.Tools;
using Zensatra.Utils;
using UnityEngine;

namespace Zensatra.Avatars.Tools
{
    public class LaserPointing : AvatarTool<Zensatra.Tools.Pointing>
    {
        public Renderer ToolRenderer;
        public Renderer LaserRenderer;
        public Transform LaserBaseTransform;
        private float beamLength;

        public override Protocol.Proto.Avatar.ToolType Type { get { return Protocol.Proto.Avatar.ToolType.Pointer; } }

        public override void Show()
        {
            if (ToolRenderer == null) ToolRenderer = GetComponentInChildren<Renderer>(true);
            gameObject.SetActive(true);
            ToolRenderer.enabled = true;
        }

        public override byte[] GetData()
        {
            Pointing.Properties data;
            data.HitDistance = beamLength;
            data.IsPointerOn = LaserRenderer.enabled;
            return data.ToBytes();
        }

        public override void SetData(byte[] data)
        {
            if (data != null)
            {
                Pointing.Properties properties = data.FromBytes<Pointing.Properties>();
                LaserRenderer.enabled = data != null ? properties.IsPointerOn : false;
                beamLength = data != null ? properties.HitDistance : 0;
                // Stretches the beam base along z to the hit distance, keeping a fixed 0.005
                // cross-section. A distance of 2.5 gives scale (0.005, 0.005, 2.5).
                LaserBaseTransform.localScale = new Vector3(0.005f, 0.005f, beamLength);
            }
        }

    }
}
