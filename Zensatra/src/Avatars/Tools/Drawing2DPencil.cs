/*
 * Draw2D avatar tool whose shared state is a Drawing2D.Properties value of color and size. GetData
 * reads the color from the first renderer's material along with the current size. SetData applies
 * a received color to every renderer and stores the size, which also indexes markerModels so that
 * only that marker model stays active.
 */
using System.Collections.Generic;
using Zensatra.Tools;
using Zensatra.Utils;
using UnityEngine;

namespace Zensatra.Avatars.Tools
{
    public class Drawing2DPencil : AvatarTool<Zensatra.Tools.Drawing2D>
    {
        public List<Renderer> renderers = new List<Renderer>();
        public List<GameObject> markerModels = new List<GameObject>();
        private int size;

        public override Protocol.Proto.Avatar.ToolType Type { get { return Protocol.Proto.Avatar.ToolType.Draw2D; } }

        public override void Show()
        {
            gameObject.SetActive(true);
            foreach (GameObject go in markerModels)
            {
                go.SetActive(false);
            }
            // size must be a valid markerModels index. Before any data arrives it is zero, which
            // shows the first model.
            markerModels[size].SetActive(true);
        }

        public override byte[] GetData()
        {
            Drawing2D.Properties data;
            data.Color = renderers[0].material?.GetColor("_Color") ?? Color.white;
            data.Size = size;
            return data.ToBytes();
        }

        public override void SetData(byte[] data)
        {
            if (data != null)
            {
                Drawing2D.Properties properties = data.FromBytes<Drawing2D.Properties>();
                size = properties.Size;

                foreach (Renderer renderer in renderers)
                {
                    renderer.material.SetColor("_Color", data != null ? properties.Color : Color.black);
                }

                for (int i = 0; i < markerModels.Count; i++)
                {
                    bool state = i == size;
                    // The active state is only changed when it differs. A size outside the list
                    // leaves every marker off.
                    if (markerModels[i].activeSelf != state)
                    {
                        markerModels[i].SetActive(state);
                    }
                }
            }

        }

    }

}
