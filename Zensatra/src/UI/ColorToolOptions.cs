/*
 * Remembers the chosen color and applies it to the sibling VRToolApp's current tool on each
 * SetColor call. It applies it again whenever the app raises ToolSpawned, so a newly spawned tool
 * picks up the last color.
 */
using UnityEngine;

namespace Zensatra.UI
{
    using Interfaces;
    using Tablet.Apps;

    [RequireComponent(typeof(VRToolApp))]
    public class ColorToolOptions : MonoBehaviour
    {
        private VRToolApp app;
        private Color     color;

        private void Awake()
        {
            app = GetComponent<VRToolApp>();
        }

        private void OnEnable()
        {
            if (app)
            {
                app.ToolSpawned += OnSpawnTool;
            }
        }

        private void OnDisable()
        {
            if (app)
            {
                app.ToolSpawned -= OnSpawnTool;
            }
        }

        private void OnSpawnTool()
        {
            SetColor(color);
        }

        public void SetColor(Color color)
        {
            this.color = color;
        
            (app?.Tool as IColor)?.SetColor(color);
        }
    }
}
