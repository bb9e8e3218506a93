using System.Collections.Generic;
using System.Threading.Tasks;
using Fusion.XR.Shared;
using UnityEngine;

namespace Melritec.Spaces.Drawing
{
    /// <summary>
    /// The drawing surface of a whiteboard (a trigger collider that strokes attach to, see
    /// SetupDraw). Its record camera renders the board's picture; ActivateBoard renders it anew
    /// after the strokes or the background changed.
    /// </summary>
    public class Board : MonoBehaviour
    {
        public List<Draw> drawList = new List<Draw>();
        public bool isErasingMode { get; set; }
        public bool isMovingMode { get; set; }

        [SerializeField] private Camera recordCamera;

        private void Awake()
        {
            if (recordCamera == null && TryGetComponent(out WhiteboardController whiteboardController))
            {
                recordCamera = whiteboardController.recordCamera;
            }
        }

        public void ActivateBoard()
        {
            if (recordCamera != null)
            {
                recordCamera.Render();
            }
        }

        /// <summary>
        /// Despawns every stroke on the board, taking state authority over each first; strokes
        /// whose authority is not granted stay.
        /// </summary>
        public async Task DeleteAllDraws()
        {
            foreach (Draw draw in drawList.ToArray())
            {
                if (draw == null || draw.Object == null)
                {
                    continue;
                }
                await draw.Object.WaitForStateAuthority();
                if (draw != null && draw.HasStateAuthority)
                {
                    draw.Runner.Despawn(draw.Object);
                }
            }
            drawList.RemoveAll(draw => draw == null || draw.Object == null);
            ActivateBoard();
        }
    }
}
