/*
 * Attaches a Draw to whichever Board its trigger enters, moving it from the old board's drawList
 * to the new one and reparenting it beside the board.
 */
using UnityEngine;

namespace Melritec.Spaces.Drawing
{
    public class SetupDraw : MonoBehaviour
    {
        public void OnTriggerEnter(Collider other)
        {
            if (other.TryGetComponent(out Board board))
            {
                Draw draw = GetComponentInParent<Draw>();

                // Re-entering the same board is ignored, so this path never adds a Draw to one
                // drawList twice.
                if (draw.ProjectionBoard != board)
                {
                    Board old = draw.ProjectionBoard;
                    if (old != null)
                        old.drawList.Remove(draw);

                    draw.ProjectionBoard = board;
                    UpdateDraw(draw, board);
                }
            }
        }


        /// <summary>
        /// Reads the erasing mode from draw.ProjectionBoard, not from board, so ProjectionBoard
        /// must already equal board, as OnTriggerEnter sets it first.
        /// </summary>
        public static void UpdateDraw(Draw draw, Board board)
        {
            draw.SetPinPosition();
            draw.SetEraseable(draw.ProjectionBoard.GetComponent<WhiteboardController>().isErasingMode);
            draw.RefreshHandle();

            draw.transform.SetParent(board.transform.parent);

            board.drawList.Add(draw);

            BoxCollider col;
            draw.TryGetComponent<BoxCollider>(out col);
            if ((bool)col && col.gameObject == draw.gameObject)
            {
                Destroy(col);
            }
        }
    }
}
