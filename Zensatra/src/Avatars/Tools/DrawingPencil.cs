/*
 * Draw avatar tool whose state is a single color, read from and written to "_BaseColor" on a child
 * renderer's material.
 */
using UnityEngine;
using Zensatra.Utils;

namespace Zensatra.Avatars.Tools
{
	public class DrawingPencil : AvatarTool<Zensatra.Tools.Drawing>
	{
		Renderer renderer;
		Material material;

		public override Protocol.Proto.Avatar.ToolType Type { get { return Protocol.Proto.Avatar.ToolType.Draw; } }

		public override void Show()
		{
			// Show finds and caches the renderer and its material, so SetData relies on Show
			// having run first. Null data sets black.
			if (renderer == null)
			{
				renderer = GetComponentInChildren<Renderer>( /* includeInactive */ true);
				material = renderer.material;
			}
			gameObject.SetActive(true);
			renderer.enabled = true;
		}

		public override byte[] GetData()
		{
			Color color = material?.GetColor("_BaseColor") ?? Color.white;
			return color.ToBytes();
		}

		public override void SetData(byte[] data)
		{
			material.SetColor("_BaseColor", data != null ? data.FromBytes<Color>() : Color.black);
		}
	}
}
