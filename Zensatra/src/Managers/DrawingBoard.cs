using UnityEngine;

namespace Zensatra.Managers
{
    /// <summary>
    /// A board volume that pens snap to, in board-local units: Width by Height centred on the
    /// transform, depths along its forward axis. Registers with DrawingBoardManager while enabled.
    /// </summary>
    public class DrawingBoard : MonoBehaviour
    {
        public float Width = 1;
        public float Height = 1;
        public float BackSnapDepth = 0.05f;
        public float TriggerDepth = 0.1f;
        public float SnapDepth = 0.02f;
        public float DrawPlaneDepth = 0;

        public Vector3 TopLeft => transform.TransformPoint(new Vector3(Width * -0.5f, Height * 0.5f, 0));

        private void OnEnable()
        {
            DrawingBoardManager.RegisterDrawingBoard(this);
        }

        private void OnDisable()
        {
            DrawingBoardManager.UnregisterDrawingBoard(this);
        }
    }
}
