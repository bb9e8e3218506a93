// Stand-in for UnityEngine's physics components: colliders with world shapes, Rigidbody (kinematic or moved by its velocity), joints as data.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    /// <summary>A collider's shape in the world: a sphere, or a box given by its transform and local centre and half size.</summary>
    internal struct Shape
    {
        public bool sphere;
        public Vector3 center; public float radius;            // sphere, world space
        public Matrix4x4 toWorld, toLocal; public Vector3 lc, half; // box, local space

        public Bounds Bounds
        {
            get
            {
                if (sphere) return new Bounds(center, Vector3.one * radius * 2);
                Vector3 c = toWorld.MultiplyPoint3x4(lc), e = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 axis = toWorld.GetColumn(i);
                    e += new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z)) * half[i];
                }
                return new Bounds(c, e * 2);
            }
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            if (sphere) { var d = p - center; return d.magnitude <= radius ? p : center + d.normalized * radius; }
            Vector3 l = toLocal.MultiplyPoint3x4(p) - lc;
            l = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
            return toWorld.MultiplyPoint3x4(l + lc);
        }

        /// <summary>Ray (unit direction) against the shape grown by r; a ray starting inside finds nothing, as in Unity.</summary>
        public bool Cast(Vector3 origin, Vector3 dir, float r, out float t, out Vector3 normal)
        {
            t = 0; normal = Vector3.zero;
            if (sphere)
            {
                float rad = radius + r;
                Vector3 m = origin - center;
                float b = Vector3.Dot(m, dir), c = Vector3.Dot(m, m) - rad * rad;
                if (c <= 0) return false;
                float disc = b * b - c;
                if (b > 0 || disc < 0) return false;
                t = -b - Mathf.Sqrt(disc);
                normal = (origin + dir * t - center).normalized;
                return true;
            }
            Vector3 o = toLocal.MultiplyPoint3x4(origin) - lc, d = toLocal.MultiplyVector(dir);
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = 0; float sign = 1;
            for (int i = 0; i < 3; i++)
            {
                float scale = ((Vector3)toWorld.GetColumn(i)).magnitude;
                float h = half[i] + (scale > 0 ? r / scale : 0);
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < -h || o[i] > h) return false; continue; }
                float t1 = (-h - o[i]) / d[i], t2 = (h - o[i]) / d[i];
                float s = -1;
                if (t1 > t2) { var x = t1; t1 = t2; t2 = x; s = 1; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmin < 0 || float.IsInfinity(tmin)) return false;
            t = tmin;
            Vector3 n = Vector3.zero; n[axis] = sign;
            normal = toWorld.MultiplyVector(n).normalized;
            return true;
        }

        /// <summary>Whether two shapes touch, with a margin: exact where a sphere takes part, by world bounds for two boxes.</summary>
        public static bool Overlap(Shape a, Shape b, float margin)
        {
            if (a.sphere) return (b.ClosestPoint(a.center) - a.center).magnitude <= a.radius + margin;
            if (b.sphere) return (a.ClosestPoint(b.center) - b.center).magnitude <= b.radius + margin;
            var ba = a.Bounds; ba.Expand(margin * 2);
            return ba.Intersects(b.Bounds);
        }
    }

    public partial class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;
        [SerializeField] PhysicMaterial m_Material;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public PhysicMaterial sharedMaterial { get => m_Material; set => m_Material = value; }
        /// <summary>
        /// Returns the same object as sharedMaterial, so a change affects every collider holding
        /// it. Unity's material getter first gives this collider its own copy.
        /// </summary>
        public PhysicMaterial material { get => m_Material; set => m_Material = value; }
        public float contactOffset { get; set; } = 0.01f;
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;
        public Bounds bounds => Live && TryShape(out var s) ? s.Bounds : new Bounds(transform.position, Vector3.zero);

        internal bool Live => IsAlive(this) && m_Enabled && m_EnabledState && gameObject.activeInHierarchy;
        internal virtual bool TryShape(out Shape shape) { shape = default; return false; }
        internal Shape Box(Vector3 center, Vector3 size)
        {
            var m = transform.localToWorldMatrix;
            return new Shape { toWorld = m, toLocal = m.inverse, lc = center, half = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)) * 0.5f };
        }

        public Vector3 ClosestPoint(Vector3 position) => TryShape(out var s) ? s.ClosestPoint(position) : transform.position;
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Physics.CastOne(this, ray.origin, ray.direction, 0, maxDistance, out hitInfo);

        internal override void EngineEnable() { Physics.colliders.Add(this); }
        internal override void EngineDisable() { Physics.colliders.Remove(this); }
        internal override void EngineDestroy() { Physics.colliders.Remove(this); }
    }

    public partial class PhysicMaterial : Object
    {
        public float bounciness { get; set; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
    }

    public partial class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] Vector3 m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }
        internal override bool TryShape(out Shape shape) { shape = Box(m_Center, m_Size); return true; }
    }

    public partial class SphereCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        internal override bool TryShape(out Shape shape)
        {
            Vector3 s = transform.lossyScale;
            float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            shape = new Shape { sphere = true, center = transform.TransformPoint(m_Center), radius = m_Radius * scale };
            return true;
        }
    }

    /// <summary>A capsule, taken as the box around it.</summary>
    public partial class CapsuleCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;
        [SerializeField] float m_Height = 2f;
        [SerializeField] int m_Direction = 1;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public int direction { get => m_Direction; set => m_Direction = value; }
        internal override bool TryShape(out Shape shape)
        {
            Vector3 size = Vector3.one * m_Radius * 2;
            size[Mathf.Clamp(m_Direction, 0, 2)] = Mathf.Max(m_Height, m_Radius * 2);
            shape = Box(m_Center, size);
            return true;
        }
    }

    /// <summary>A mesh, taken as the box of its bounds (its own mesh, else the MeshFilter's).</summary>
    public partial class MeshCollider : Collider
    {
        [SerializeField] Mesh m_Mesh;
        [SerializeField] bool m_Convex;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public bool convex { get => m_Convex; set => m_Convex = value; }
        internal override bool TryShape(out Shape shape)
        {
            var mesh = m_Mesh ? m_Mesh : GetComponent<MeshFilter>()?.sharedMesh;
            shape = mesh ? Box(mesh.bounds.center, mesh.bounds.size) : default;
            return mesh;
        }
    }

    public partial class Rigidbody : Component
    {
        [SerializeField] float m_Mass = 1f;
        [SerializeField] float m_Drag;
        [SerializeField] float m_AngularDrag = 0.05f;
        [SerializeField] bool m_UseGravity = true;
        [SerializeField] bool m_IsKinematic;
        [SerializeField] RigidbodyInterpolation m_Interpolate;
        [SerializeField] CollisionDetectionMode m_CollisionDetection;
        [SerializeField] RigidbodyConstraints m_Constraints;
        [NonSerialized] internal Vector3? m_MovePosition;
        [NonSerialized] internal Quaternion? m_MoveRotation;
        [NonSerialized] internal Vector3 m_StepVelocity;

        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(value, 1e-7f); }
        public float drag { get => m_Drag; set => m_Drag = value; }
        public float angularDrag { get => m_AngularDrag; set => m_AngularDrag = value; }
        public bool useGravity { get => m_UseGravity; set => m_UseGravity = value; }
        public bool isKinematic { get => m_IsKinematic; set { m_IsKinematic = value; if (value) { velocity = angularVelocity = Vector3.zero; } } }
        public RigidbodyInterpolation interpolation { get => m_Interpolate; set => m_Interpolate = value; }
        public CollisionDetectionMode collisionDetectionMode { get => m_CollisionDetection; set => m_CollisionDetection = value; }
        public RigidbodyConstraints constraints { get => m_Constraints; set => m_Constraints = value; }
        public bool freezeRotation { get => (m_Constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation; set => m_Constraints = value ? m_Constraints | RigidbodyConstraints.FreezeRotation : m_Constraints & ~RigidbodyConstraints.FreezeRotation; }
        public bool detectCollisions { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        /// <summary>
        /// Stays as set, which is zero by default. Unity computes it from the attached colliders
        /// unless a script sets it.
        /// </summary>
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        /// <summary>
        /// Writes the transform at once. Unity applies a position or rotation set through the
        /// Rigidbody to the transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>A kinematic body gets there in the next physics step; a moving one is placed at once.</summary>
        public void MovePosition(Vector3 position) { if (m_IsKinematic) m_MovePosition = position; else transform.position = position; }
        public void MoveRotation(Quaternion rot) { if (m_IsKinematic) m_MoveRotation = rot; else transform.rotation = rot; }

        static float Scale(ForceMode mode, float mass) =>
            mode == ForceMode.Force ? Time.fixedDeltaTime / mass : mode == ForceMode.Acceleration ? Time.fixedDeltaTime : mode == ForceMode.Impulse ? 1f / mass : 1f;
        /// <summary>
        /// Changes velocity immediately, so reading velocity right afterwards already shows the
        /// force. For example, with mass 2 and fixedDeltaTime 0.02, ForceMode.Force adds force ×
        /// 0.01. Unity gathers forces and applies them during the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!m_IsKinematic) velocity += force * Scale(mode, m_Mass); }
        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(force), mode);
        /// <summary>
        /// Torque is divided by mass, as a force is. Unity divides it by the body's inertia tensor,
        /// so angular speeds differ unless that tensor is one on every axis.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!m_IsKinematic) angularVelocity += torque * Scale(mode, m_Mass); }
        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => AddTorque(transform.TransformDirection(torque), mode);
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }
        public void Sleep() { velocity = angularVelocity = Vector3.zero; }
        /// <summary>
        /// Does nothing, because there is no sleep state: IsSleeping is true whenever both
        /// velocities are exactly zero. A body at rest still reports sleeping after WakeUp, whereas
        /// Unity's would report awake.
        /// </summary>
        public void WakeUp() { }
        public bool IsSleeping() => velocity == Vector3.zero && angularVelocity == Vector3.zero;

        internal override void EngineEnable() { Physics.bodies.Add(this); }
        internal override void EngineDisable() { Physics.bodies.Remove(this); }
        internal override void EngineDestroy() { Physics.bodies.Remove(this); }
    }

    /// <summary>Joints hold their settings; nothing solves them.</summary>
    public partial class Joint : Component
    {
        [SerializeField] Rigidbody m_ConnectedBody;
        public Rigidbody connectedBody { get => m_ConnectedBody; set => m_ConnectedBody = value; }
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public bool enableCollision { get; set; }
    }
    public partial class FixedJoint : Joint { }
    public partial struct JointLimits { public float min, max, bounciness, bounceMinVelocity, contactDistance; }
    public partial class HingeJoint : Joint
    {
        public bool useLimits { get; set; }
        public JointLimits limits { get; set; }
        /// <summary>
        /// angle and velocity are fixed at zero. In Unity they give the hinge's current angle in
        /// degrees and its angular speed.
        /// </summary>
        public float angle => 0f;
        public float velocity => 0f;
    }
    public partial struct SoftJointLimit { public float limit, bounciness, contactDistance; }
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }
    public partial class ConfigurableJoint : Joint
    {
        public SoftJointLimit linearLimit { get; set; }
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
    }
}
