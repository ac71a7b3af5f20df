/*
 * Keeps a static registry of drawing boards and tells a caller whether a world point should snap
 * onto one of them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Managers
{
    [AllowImplicitInstantiation]
    public class DrawingBoardManager : ZensatraManager<DrawingBoardManager>
    {
        #region private fields

        /// <summary>
        /// Static, so registrations do not depend on a manager instance. Add allows duplicates, and
        /// Remove drops only one occurrence.
        /// </summary>
        static List<DrawingBoard> drawingBoards = new List<DrawingBoard>();

        #endregion

        #region static functions

        public static void RegisterDrawingBoard(DrawingBoard drawingBoard)
        {
            drawingBoards.Add(drawingBoard);
        }

        public static void UnregisterDrawingBoard(DrawingBoard drawingBoard)
        {
            drawingBoards.Remove(drawingBoard);
        }

        public static bool GetSnappingAndFlatness(Vector3 worldPosition, out Plane snappingPlane, out float flatness)
        {
            foreach (DrawingBoard drawingBoard in drawingBoards)
            {
                Vector3 localPos = drawingBoard.transform.worldToLocalMatrix.MultiplyPoint3x4(worldPosition);

                // Box test in board-local space: |x| < Width/2, |y| < Height/2 and -BackSnapDepth
                // < z < TriggerDepth. The first matching board in registration order decides the
                // result.
                if (localPos.x > drawingBoard.Width * -0.5f && localPos.x < drawingBoard.Width * 0.5f &&
                    localPos.y > drawingBoard.Height * -0.5f && localPos.y < drawingBoard.Height * 0.5f &&
                    localPos.z > -drawingBoard.BackSnapDepth && localPos.z < drawingBoard.TriggerDepth)
                {
                    // The plane faces along the board's forward axis and sits DrawPlaneDepth,
                    // scaled by localScale.z, in front of the board's origin.
                    snappingPlane = new Plane(drawingBoard.transform.forward,
                        drawingBoard.transform.position + drawingBoard.transform.forward *
                        (drawingBoard.transform.localScale.z * drawingBoard.DrawPlaneDepth));

                    // Flatness is 0 at TriggerDepth and 1 at SnapDepth, clamped; e.g. TriggerDepth
                    // 0.2, SnapDepth 0.05 and z 0.1 give about 0.67. Snapping is reported only
                    // once z is past SnapDepth.
                    flatness = Mathf.InverseLerp(drawingBoard.TriggerDepth, drawingBoard.SnapDepth, localPos.z);

                    return localPos.z < drawingBoard.SnapDepth;
                }
            }

            snappingPlane = new Plane();
            flatness = 0;

            return false;
        }
        #endregion
    }
}
