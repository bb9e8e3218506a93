/*
 * Rebuilds drawings from saved and networked data. Start caches the scene's NetworkRunner and
 * hooks LoadDraws to the room-loaded event, so every Draw in the scene replays its point array
 * into its local line when a room loads. RestoreDraw separately applies one saved DrawProperties
 * snapshot to a single Draw.
 */
using Fusion;
using UnityEngine;
using Pritatec;
using Melritec.Spaces;
using Melritec.Spaces.Utils;
using Melritec.Spaces.Drawing;

namespace Melritec.Spaces.Drawing
{
    public class DrawController : Singleton<DrawController>
    {
        NetworkRunner runner;

        private void Start()
        {
            runner = FindObjectOfType<NetworkRunner>();
            RoomController.instance.OnRoomLoaded += LoadDraws;
        }

        public static void RestoreDraw(Draw draw, DrawProperties drawProperties)
        {
            // savedDraw is the same object as drawProperties, so the clamp below also changes the
            // caller's PointCount.
            DrawProperties savedDraw = drawProperties;
            ColorUtility.TryParseHtmlString(savedDraw.CurrentColor, out Color color);
            draw.ChangeLineColor(color);
            draw.DrawIsFinished = true;
            // The Draw's point array has a set Length; for example, 300 saved points into a
            // 256-slot array keep only the first 256.
            if (savedDraw.PointCount > draw.DrawPoints.Length)
            {
                Debug.LogWarning("Maximum supported Drawpoint length exceeded! Not all drawpoints could be restored.", draw);
                savedDraw.PointCount = draw.DrawPoints.Length;
            }
            draw.PointCount = savedDraw.PointCount;
            // Each point is added to the local line and also written into the Draw's point array
            // at the same index.
            for (int i = 0; i < savedDraw.PointCount; i++)
            {
                draw.LocalAddDataPoint(savedDraw.DrawPoints[i]);
                draw.DrawPoints.Set(i, drawProperties.DrawPoints[i]);
            }
            draw.GetComponent<Grabbable>().IsInteractable = true;
            // Drawings not on a projection board get a 1 x 0.001 x 0.001 box collider centred on
            // their first point; with no points, none is added.
            if (draw.ProjectionBoard == null && draw.drawingPoints.Count > 0)
            {
                BoxCollider collider = draw.gameObject.AddComponent<BoxCollider>();
                collider.size = new Vector3(1f, .001f, .001f);
                collider.center = draw.drawingPoints[0];
            }
        }

        public void LoadDraws(string roomName)
        {
            // Replays each Draw's first PointCount entries into its local line, then passes
            // drawings on a projection board to SetupDraw.UpdateDraw.
            Draw[] draws = FindObjectsOfType<Draw>();
            foreach (Draw draw in draws)
            {
                for (int i = 0; i < draw.PointCount; i++)
                {
                    draw.LocalAddDataPoint(draw.DrawPoints[i]);
                    draw.DrawPoints.Set(i, draw.DrawPoints[i]);
                }
                if (draw.ProjectionBoard != null)
                {
                    SetupDraw.UpdateDraw(draw, draw.ProjectionBoard);
                }
            }
        }
    }
}
