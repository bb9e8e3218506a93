// Stand-in for UnityEngine.CharacterController (a capsule taken as its box that Move slides along the other solid colliders, axis by axis) and Physics.SyncTransforms.
using System;

namespace UnityEngine
{
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public partial class CharacterController : Collider
    {
        const float Skin = 0.001f;

        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;
        [SerializeField] float m_Height = 2f;
        /// <summary>
        /// Move reads none of slopeLimit, stepOffset and skinWidth in this stub, so it neither
        /// climbs steps nor limits slopes, and it calls no OnControllerColliderHit; Unity's
        /// controller steps up ledges no higher than stepOffset, stops on slopes steeper than
        /// slopeLimit and calls OnControllerColliderHit for each collider it hits while moving.
        /// </summary>
        [SerializeField] float m_SlopeLimit = 45f;
        [SerializeField] float m_StepOffset = 0.3f;
        [SerializeField] float m_SkinWidth = 0.08f;
        [SerializeField] float m_MinMoveDistance = 0.001f;
        [NonSerialized] bool m_DetectCollisions = true;
        [NonSerialized] CollisionFlags m_Flags;
        [NonSerialized] Vector3 m_Velocity;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public float slopeLimit { get => m_SlopeLimit; set => m_SlopeLimit = value; }
        public float stepOffset { get => m_StepOffset; set => m_StepOffset = value; }
        public float skinWidth { get => m_SkinWidth; set => m_SkinWidth = value; }
        public float minMoveDistance { get => m_MinMoveDistance; set => m_MinMoveDistance = value; }
        public bool detectCollisions { get => m_DetectCollisions; set => m_DetectCollisions = value; }
        public CollisionFlags collisionFlags => m_Flags;
        public bool isGrounded => (m_Flags & CollisionFlags.Below) != 0;
        /// <summary>What the last Move covered, per second.</summary>
        public Vector3 velocity => m_Velocity;

        internal override bool TryShape(out Shape shape)
        {
            Vector3 size = Vector3.one * m_Radius * 2;
            size.y = Mathf.Max(m_Height, m_Radius * 2);
            shape = Box(m_Center, size);
            return true;
        }

        /// <summary>Moves along x, z, then y; on each axis it stops where it would sink into a solid collider outside its own hierarchy.</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            var t = transform;
            Vector3 start = t.position;
            m_Flags = CollisionFlags.None;
            if (motion.magnitude < m_MinMoveDistance) { m_Velocity = Vector3.zero; return m_Flags; }
            foreach (int axis in new[] { 0, 2, 1 })
            {
                if (motion[axis] == 0) continue;
                Vector3 from = t.position, to = from;
                to[axis] += motion[axis];
                t.position = to;
                if (!Blocked()) continue;
                float lo = 0, hi = 1;
                for (int i = 0; i < 12; i++)
                {
                    float mid = (lo + hi) / 2;
                    t.position = Vector3.Lerp(from, to, mid);
                    if (Blocked()) hi = mid; else lo = mid;
                }
                t.position = Vector3.Lerp(from, to, lo);
                m_Flags |= axis != 1 ? CollisionFlags.Sides : motion.y < 0 ? CollisionFlags.Below : CollisionFlags.Above;
            }
            m_Velocity = Time.deltaTime > 0 ? (t.position - start) / Time.deltaTime : Vector3.zero;
            return m_Flags;
        }

        /// <summary>Moves with speed (units per second) for this frame, plus gravity.</summary>
        public bool SimpleMove(Vector3 speed)
        {
            Move(new Vector3(speed.x, 0, speed.z) * Time.deltaTime + Physics.gravity * Time.deltaTime);
            return isGrounded;
        }

        bool Blocked()
        {
            if (!TryShape(out var me)) return false;
            foreach (var c in Physics.colliders)
                if (c != this && c.Live && !c.isTrigger && !c.transform.IsChildOf(transform) && c.TryShape(out var s) && Shape.Overlap(me, s, -Skin)) return true;
            return false;
        }
    }

    public static partial class Physics
    {
        /// <summary>Transforms are read directly here, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }
    }
}
