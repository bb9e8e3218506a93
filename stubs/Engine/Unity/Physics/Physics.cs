// Stand-in for UnityEngine.Physics: ray, sphere and box casts and overlaps against the colliders' shapes, and each fixed step
// moving bodies, then sending OnTrigger/OnCollision Enter, Stay and Exit by Unity's rules. No solver: a moving body stops where it meets a collider.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? (rigidbody != null ? rigidbody.transform : collider.transform) : null;
        /// <summary>
        /// textureCoord is always zero and triangleIndex always -1 in this stub, even when a
        /// MeshCollider is hit; Unity fills both from the mesh triangle that the ray hit.
        /// </summary>
        public Vector2 textureCoord => Vector2.zero;
        public int triangleIndex => -1;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider thisCollider { get; internal set; }
        public Collider otherCollider { get; internal set; }
        public float separation { get; internal set; }
    }

    public partial class Collision
    {
        internal ContactPoint[] m_Contacts = new ContactPoint[0];
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Vector3 relativeVelocity { get; internal set; }
        /// <summary>
        /// Nothing in this stub sets impulse, so it stays zero; Unity reports the total impulse
        /// applied to resolve the contact.
        /// </summary>
        public Vector3 impulse { get; internal set; }
        public ContactPoint[] contacts => (ContactPoint[])m_Contacts.Clone();
        public int contactCount => m_Contacts.Length;
        public ContactPoint GetContact(int index) => m_Contacts[index];
        public int GetContacts(ContactPoint[] contacts) { int n = Math.Min(contacts.Length, m_Contacts.Length); Array.Copy(m_Contacts, contacts, n); return n; }
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        public static float defaultContactOffset { get; set; } = 0.01f;

        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        static Dictionary<(Collider, Collider), bool> touching = new Dictionary<(Collider, Collider), bool>();

        static Physics()
        {
            Engine.FixedStep += Step;
            MouseEvents.Init();
            Engine.Resetting += () => { colliders.Clear(); bodies.Clear(); ignored.Clear(); touching.Clear(); gravity = new Vector3(0, -9.81f, 0); queriesHitTriggers = true; };
        }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains((collider1, collider2));

        // ---------------- Queries ----------------

        static bool Wanted(Collider c, int layerMask, QueryTriggerInteraction q) =>
            c.Live && ((1 << c.gameObject.layer) & layerMask) != 0 &&
            (!c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers));

        internal static bool CastOne(Collider c, Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 dir = direction.normalized;
            if (!c.TryShape(out var s) || !s.Cast(origin, dir, radius, out float t, out Vector3 n) || t > maxDistance) return false;
            hit = new RaycastHit { collider = c, distance = t, normal = n, point = origin + dir * t - n * radius };
            return true;
        }

        static RaycastHit[] CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in colliders.ToArray())
                if (Wanted(c, layerMask, q) && CastOne(c, origin, direction, radius, maxDistance, out var h)) hits.Add(h);
            return hits.ToArray();
        }
        static bool CastFirst(Vector3 origin, Vector3 direction, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = CastAll(origin, direction, radius, maxDistance, layerMask, q);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }
        static int Fill(RaycastHit[] all, RaycastHit[] results)
        {
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastFirst(origin, direction, 0, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastFirst(origin, direction, 0, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastFirst(ray.origin, ray.direction, 0, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastFirst(ray.origin, ray.direction, 0, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(ray.origin, ray.direction, 0, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(CastAll(ray.origin, ray.direction, 0, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(CastAll(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastFirst(origin, direction, radius, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastFirst(ray.origin, ray.direction, radius, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(ray.origin, ray.direction, radius, maxDistance, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(CastAll(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(CastAll(ray.origin, ray.direction, radius, maxDistance, layerMask, queryTriggerInteraction), results);
        /// <summary>The box is swept as the sphere around it.</summary>
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(CastAll(center, direction, halfExtents.magnitude, maxDistance, layerMask, queryTriggerInteraction), results);

        static Collider[] Overlapping(Shape probe, int layerMask, QueryTriggerInteraction q) =>
            colliders.ToArray().Where(c => Wanted(c, layerMask, q) && c.TryShape(out var s) && Shape.Overlap(probe, s, 0)).ToArray();
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(new Shape { sphere = true, center = position, radius = radius }, layerMask, queryTriggerInteraction);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var m = Matrix4x4.TRS(center, orientation == default ? Quaternion.identity : orientation, Vector3.one);
            return Overlapping(new Shape { toWorld = m, toLocal = m.inverse, half = halfExtents }, layerMask, queryTriggerInteraction);
        }
        /// <summary>The point on the collider, as if it stood at position and rotation, closest to point.</summary>
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation)
        {
            var t = collider.transform;
            Matrix4x4 actual = Matrix4x4.TRS(t.position, t.rotation, Vector3.one), posed = Matrix4x4.TRS(position, rotation, Vector3.one);
            Vector3 p = actual.MultiplyPoint3x4(posed.inverse.MultiplyPoint3x4(point));
            return posed.MultiplyPoint3x4(actual.inverse.MultiplyPoint3x4(collider.ClosestPoint(p)));
        }

        // ---------------- Simulation ----------------

        static bool Touch(Collider a, Collider b, float margin) => a.TryShape(out var sa) && b.TryShape(out var sb) && Shape.Overlap(sa, sb, margin);

        /// <summary>Whether two colliders meet as a pair Unity reports: a body on one side, a moving body for a collision.</summary>
        static bool Pair(Collider a, Collider b, out bool trigger)
        {
            trigger = a.isTrigger || b.isTrigger;
            Rigidbody ra = a.attachedRigidbody, rb = b.attachedRigidbody;
            // A character controller meets triggers as a kinematic body does.
            if ((ra == rb && !(trigger && (a is CharacterController || b is CharacterController))) || ignored.Contains((a, b))) return false;
            if ((ra != null && !ra.detectCollisions) || (rb != null && !rb.detectCollisions)) return false;
            return trigger || (ra != null && !ra.isKinematic) || (rb != null && !rb.isKinematic);
        }

        static bool Blocked(Rigidbody body, HashSet<Collider> before)
        {
            foreach (var a in colliders)
            {
                if (!a.Live || a.isTrigger || a.attachedRigidbody != body) continue;
                foreach (var b in colliders)
                    if (b.Live && !b.isTrigger && b.attachedRigidbody != body && !before.Contains(b) && !ignored.Contains((a, b)) && Touch(a, b, 0)) return true;
            }
            return false;
        }
        static HashSet<Collider> Met(Rigidbody body)
        {
            var set = new HashSet<Collider>();
            foreach (var a in colliders)
                if (a.Live && !a.isTrigger && a.attachedRigidbody == body)
                    foreach (var b in colliders) if (b.Live && !b.isTrigger && b.attachedRigidbody != body && Touch(a, b, 0)) set.Add(b);
            return set;
        }

        static void Move(Rigidbody body, float dt)
        {
            body.m_StepVelocity = body.velocity;
            var t = body.transform;
            if (body.isKinematic)
            {
                if (body.m_MovePosition.HasValue) t.position = body.m_MovePosition.Value;
                if (body.m_MoveRotation.HasValue) t.rotation = body.m_MoveRotation.Value;
                body.m_MovePosition = null; body.m_MoveRotation = null;
                return;
            }
            if (body.useGravity) body.velocity += gravity * dt;
            body.velocity *= 1f / (1f + body.drag * dt);
            body.angularVelocity = Vector3.ClampMagnitude(body.angularVelocity * (1f / (1f + body.angularDrag * dt)), body.maxAngularVelocity);
            Vector3 v = body.velocity, w = body.angularVelocity;
            var c = body.constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            // The test asks only whether any FreezeRotation bit is set, so freezing a single
            // rotation axis zeroes the whole angular velocity here; Unity freezes just the chosen
            // axes and lets the others turn.
            if ((c & RigidbodyConstraints.FreezeRotation) != 0) w = Vector3.zero;
            if (v == Vector3.zero && w == Vector3.zero) return;
            Vector3 from = t.position, to = from + v * dt;
            var before = Met(body);
            t.position = to;
            if (w != Vector3.zero) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * t.rotation;
            if (!Blocked(body, before)) return;
            float lo = 0, hi = 1;
            for (int i = 0; i < 8; i++)
            {
                float mid = (lo + hi) / 2;
                t.position = Vector3.Lerp(from, to, mid);
                if (Blocked(body, before)) hi = mid; else lo = mid;
            }
            t.position = Vector3.Lerp(from, to, lo);
            // A blocked body loses both its linear and angular velocity and rests where the search
            // stopped it; Unity's solver resolves the contact instead, so the body can slide or
            // bounce.
            body.velocity = body.angularVelocity = Vector3.zero;
        }

        static void Step()
        {
            float dt = Time.fixedDeltaTime;
            foreach (var body in bodies.ToArray()) if (IsAlive(body)) Move(body, dt);

            var now = new Dictionary<(Collider, Collider), bool>();
            var all = colliders.Where(c => c.Live).ToArray();
            for (int i = 0; i < all.Length; i++)
                for (int j = i + 1; j < all.Length; j++)
                {
                    Collider a = all[i], b = all[j];
                    if (!Pair(a, b, out bool trigger)) continue;
                    if (Touch(a, b, trigger ? 0 : defaultContactOffset)) now[(a, b)] = trigger;
                }
            var old = touching;
            touching = now;
            foreach (var kv in now)
            {
                bool stay = old.ContainsKey(kv.Key);
                // Stay goes out on every step for as long as the pair touches; Unity sends no
                // OnCollisionStay for a sleeping rigidbody.
                Notify(kv.Key.Item1, kv.Key.Item2, kv.Value, stay ? "Stay" : "Enter");
            }
            foreach (var kv in old)
                if (!now.ContainsKey(kv.Key) && kv.Key.Item1.Live && kv.Key.Item2.Live) Notify(kv.Key.Item1, kv.Key.Item2, kv.Value, "Exit");
        }

        static bool IsAlive(Object o) => Object.IsAlive(o);

        static void Notify(Collider a, Collider b, bool trigger, string phase)
        {
            if (trigger)
            {
                Send(a, "OnTrigger" + phase, b);
                Send(b, "OnTrigger" + phase, a);
                return;
            }
            Vector3 va = a.attachedRigidbody != null ? a.attachedRigidbody.m_StepVelocity : Vector3.zero;
            Vector3 vb = b.attachedRigidbody != null ? b.attachedRigidbody.m_StepVelocity : Vector3.zero;
            Send(a, "OnCollision" + phase, Contact(a, b, va - vb));
            Send(b, "OnCollision" + phase, Contact(b, a, vb - va));
        }

        /// <summary>
        /// Each Collision here carries exactly one contact, the other collider's point closest to
        /// this collider's bounds centre, with the normal pointing back to that centre and
        /// separation left at zero; Unity reports every contact point the solver found, with
        /// surface normals and real separations.
        /// </summary>
        static Collision Contact(Collider self, Collider other, Vector3 relative)
        {
            Vector3 p = other.ClosestPoint(self.bounds.center);
            Vector3 n = (self.bounds.center - p).normalized;
            return new Collision
            {
                collider = other, relativeVelocity = relative,
                m_Contacts = new[] { new ContactPoint { point = p, normal = n, thisCollider = self, otherCollider = other } },
            };
        }

        /// <summary>Physics messages go to the collider's object and to its body's object, disabled scripts included, as in Unity.</summary>
        static void Send(Collider target, string message, object arg)
        {
            var rb = target.attachedRigidbody;
            var objects = rb != null && rb.gameObject != target.gameObject ? new[] { target.gameObject, rb.gameObject } : new[] { target.gameObject };
            foreach (var go in objects)
                foreach (var mb in go.GetComponents<MonoBehaviour>())
                {
                    if (!IsAlive(mb)) continue;
                    var m = Messages.Find(mb.GetType(), message, 1);
                    if (m != null && m.GetParameters()[0].ParameterType.IsInstanceOfType(arg)) Messages.Invoke(mb, m, new[] { arg });
                    else if ((m = Messages.Find(mb.GetType(), message, 0)) != null) Messages.Invoke(mb, m, new object[0]);
                }
        }
    }
}
