/*
 * Picks a random spawn pose on a horizontal disc of radius spawnRadius around this transform,
 * keeping the transform's rotation. In the editor it draws that disc and a forward-facing line as
 * gizmos.
 */
using UnityEngine;

namespace Spaces.Common
{
    public class PlayerSpawnLocation : MonoBehaviour
    {
        public float spawnRadius = 1.0f;

        public Pose GetStartPose()
        {
            // The unit-circle point's x and y map to world x and z, so the spawn height stays at
            // the transform's.
            Vector2 circlePos = UnityEngine.Random.insideUnitCircle * spawnRadius;
            return new Pose(this.transform.position + new Vector3(circlePos.x, 0, circlePos.y), this.transform.rotation);
        }

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.2f, 0.8f, 1.0f, 0.8f);

            Vector3 lastPos = transform.position + new Vector3(spawnRadius, 0, 0);
            const int segmentCount = 48;

            // Forty-eight chords, starting from the angle-0 point; i = 48 reaches 2π and closes
            // the circle.
            for (int i = 1; i <= segmentCount; i++)
            {
                float angle = ((float)i / segmentCount) * Mathf.PI * 2;
                Vector3 newPos = transform.position + new Vector3(Mathf.Cos(angle) * spawnRadius, 0, Mathf.Sin(angle) * spawnRadius);
                Gizmos.DrawLine(lastPos, newPos);
                lastPos = newPos;
            }

            Gizmos.DrawLine(transform.position, transform.position + transform.forward * spawnRadius);
        }
    }
}
