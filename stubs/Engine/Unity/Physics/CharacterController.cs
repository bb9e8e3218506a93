// Stand-in for CharacterController (a capsule collider, taken as the box around it, that Move carries until it meets another collider) and Physics.SyncTransforms.
using System;

namespace UnityEngine
{
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public partial class CharacterController : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;
        [SerializeField] float m_Height = 2f;
        [SerializeField] float m_SlopeLimit = 45f;
        [SerializeField] float m_StepOffset = 0.3f;
        [SerializeField] float m_SkinWidth = 0.08f;
        [SerializeField] float m_MinMoveDistance = 0.001f;
        [NonSerialized] bool m_DetectCollisions = true;
        [NonSerialized] Vector3 m_Velocity;
        [NonSerialized] CollisionFlags m_Flags;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public float slopeLimit { get => m_SlopeLimit; set => m_SlopeLimit = value; }
        public float stepOffset { get => m_StepOffset; set => m_StepOffset = value; }
        public float skinWidth { get => m_SkinWidth; set => m_SkinWidth = value; }
        public float minMoveDistance { get => m_MinMoveDistance; set => m_MinMoveDistance = value; }
        public bool detectCollisions { get => m_DetectCollisions; set => m_DetectCollisions = value; }
        /// <summary>The velocity of the last Move (its motion over that frame's time).</summary>
        public Vector3 velocity => m_Velocity;
        public CollisionFlags collisionFlags => m_Flags;
        public bool isGrounded => (m_Flags & CollisionFlags.Below) != 0;

        internal override bool TryShape(out Shape shape)
        {
            float h = Mathf.Max(m_Height, m_Radius * 2);
            shape = Box(m_Center, new Vector3(m_Radius * 2, h, m_Radius * 2));
            return true;
        }

        /// <summary>Moves by motion, stopping where the controller meets a solid collider it did not touch before.</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            m_Flags = CollisionFlags.None;
            m_Velocity = Time.deltaTime > 0 ? motion / Time.deltaTime : Vector3.zero;
            if (motion.magnitude < m_MinMoveDistance) return m_Flags;
            var t = transform;
            Vector3 from = t.position, to = from + motion;
            var before = Physics.SolidsTouching(this);
            t.position = to;
            if (!enabled || !m_DetectCollisions || !Physics.SolidsTouching(this).Exists(c => !before.Contains(c))) return m_Flags;
            float lo = 0, hi = 1;
            for (int i = 0; i < 8; i++)
            {
                float mid = (lo + hi) / 2;
                t.position = Vector3.Lerp(from, to, mid);
                if (Physics.SolidsTouching(this).Exists(c => !before.Contains(c))) hi = mid; else lo = mid;
            }
            t.position = Vector3.Lerp(from, to, lo);
            m_Velocity = Time.deltaTime > 0 ? (t.position - from) / Time.deltaTime : Vector3.zero;
            m_Flags = motion.y < 0 && Mathf.Abs(motion.y) >= new Vector2(motion.x, motion.z).magnitude ? CollisionFlags.Below
                : motion.y > 0 && motion.y >= new Vector2(motion.x, motion.z).magnitude ? CollisionFlags.Above : CollisionFlags.Sides;
            return m_Flags;
        }

        /// <summary>Moves with speed (units per second) for this frame, plus gravity.</summary>
        public bool SimpleMove(Vector3 speed)
        {
            Move(new Vector3(speed.x, 0, speed.z) * Time.deltaTime + Physics.gravity * Time.deltaTime);
            return isGrounded;
        }
    }

    public static partial class Physics
    {
        /// <summary>Transforms are read directly here, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }

        internal static System.Collections.Generic.List<Collider> SolidsTouching(Collider a)
        {
            var list = new System.Collections.Generic.List<Collider>();
            foreach (var b in colliders)
                if (b != a && b.Live && !b.isTrigger && !ignored.Contains((a, b)) && Touch(a, b, 0)) list.Add(b);
            return list;
        }
    }
}
