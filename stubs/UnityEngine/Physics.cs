// Stand-in for the Unity engine: Physics queries and step, PhysicsScene, RaycastHit, LayerMask, shapes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public struct RaycastHit
    {
        Collider m_Collider; Vector3 m_Point, m_Normal; float m_Distance;
        internal RaycastHit(Collider c, Vector3 p, Vector3 n, float d) { m_Collider = c; m_Point = p; m_Normal = n; m_Distance = d; }
        public Collider collider => m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        /// <summary>
        /// This is always the hit collider's transform; Unity returns the transform of the
        /// collider's attached Rigidbody when it has one, which differs when the collider sits on a
        /// child of the body.
        /// </summary>
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    [Serializable]
    public struct LayerMask
    {
        [SerializeField] int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator LayerMask(int v) => new LayerMask { m_Mask = v };
        static readonly string[] names = new string[32];
        static LayerMask() { names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI"; }
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            lock (names)
            {
                int i = Array.IndexOf(names, layerName); if (i >= 0) return i;
                // An unknown name takes the first free slot from 8 upward, and that layer number
                // is returned from then on; Unity instead returns -1 for any name not set up in
                // the project's layer settings.
                for (i = 8; i < 32; i++) if (names[i] == null) { names[i] = layerName; return i; }
                return -1;
            }
        }
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public struct PhysicsScene : IEquatable<PhysicsScene>
    {
        readonly int handle;
        internal PhysicsScene(int h) { handle = h; }
        public bool IsValid() => handle != 0;
        public bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Physics.Raycast(origin, direction, out hitInfo, maxDistance, layerMask, q);
        public int Raycast(Vector3 origin, Vector3 direction, RaycastHit[] raycastHits, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Physics.RaycastNonAlloc(origin, direction, raycastHits, maxDistance, layerMask, q);
        public int OverlapSphere(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
            => Physics.OverlapSphereNonAlloc(position, radius, results, layerMask, q);
        public static bool operator ==(PhysicsScene a, PhysicsScene b) => a.handle == b.handle;
        public static bool operator !=(PhysicsScene a, PhysicsScene b) => a.handle != b.handle;
        public bool Equals(PhysicsScene o) => handle == o.handle;
        public override bool Equals(object o) => o is PhysicsScene p && p.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class PhysicsSceneExtensions
    {
        // One physics world serves every scene in the stand-in.
        public static PhysicsScene GetPhysicsScene(this Scene scene) => Physics.defaultPhysicsScene;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers = true;
        public static PhysicsScene defaultPhysicsScene => new PhysicsScene(1);
        /// <summary>
        /// Empty in this stub; in Unity it pushes pending Transform changes into the physics engine
        /// so that the next query sees them.
        /// </summary>
        public static void SyncTransforms() { }

        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (a == null || b == null) return;
            if (ignore) { ignored.Add((a, b)); ignored.Add((b, a)); } else { ignored.Remove((a, b)); ignored.Remove((b, a)); }
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains((a, b));
        internal static void ResetState() { ignored.Clear(); gravity = new Vector3(0, -9.81f, 0); queriesHitTriggers = true; }

        internal static IEnumerable<Collider> AllColliders() => SceneRegistry.Components<Collider>().Where(c => c != null && c.Live);

        static bool Accept(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            int layer = c.gameObject.layer;
            return (mask & (1 << layer)) != 0;
        }

        // Colliders that can block a moving body or controller.
        internal static bool SolidFor(Collider other, Component self)
        {
            if (other == null || other.isTrigger || !other.Live) return false;
            if (self is Collider sc && (other == sc || ignored.Contains((sc, other)))) return false;
            if (other.transform.IsChildOf(self.transform)) return false;
            if (other is CharacterController cc && !cc.detectCollisions) return false;
            var rb = other.attachedRigidbody; if (rb != null && !rb.detectCollisions) return false;
            return true;
        }

        // World shapes of all solid colliders, computed once for a batch of sweeps.
        internal struct Solid { public Collider c; public PhysicsShape s; public Bounds b; }
        internal static List<Solid> Solids(Component self)
        {
            var l = new List<Solid>();
            foreach (var c in AllColliders())
            {
                if (self != null ? !SolidFor(c, self) : (c.isTrigger || (c is CharacterController cc && !cc.detectCollisions) || (c.attachedRigidbody is Rigidbody rb && !rb.detectCollisions))) continue;
                var sh = c.Shape(); l.Add(new Solid { c = c, s = sh, b = sh.WorldBounds() });
            }
            return l;
        }

        static Bounds Swept(Bounds b, Vector3 dir, float dist)
        {
            // An infinite or very long distance is cut to 1e6 for this pre-filter box, so a
            // collider farther than that along the path is never tested; Unity puts no such limit
            // on an infinite maxDistance.
            if (float.IsInfinity(dist) || dist > 1e6f) dist = 1e6f;
            var e = b; e.Encapsulate(new Bounds(b.center + dir * dist, b.size)); e.Expand(0.01f); return e;
        }

        // ---- rays ----
        static List<RaycastHit> RayAll(Vector3 origin, Vector3 direction, float max, int mask, QueryTriggerInteraction q)
        {
            var list = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return list;
            Vector3 dir = direction.normalized;
            var region = Swept(new Bounds(origin, Vector3.zero), dir, max);
            foreach (var c in AllColliders())
            {
                if (!Accept(c, mask, q)) continue;
                var s = c.Shape();
                if (!s.WorldBounds().Intersects(region)) continue;
                if (s.Raycast(origin, dir, max, out float d, out Vector3 n)) list.Add(new RaycastHit(c, origin + dir * d, n, d));
            }
            return list;
        }
        static bool Nearest(List<RaycastHit> l, out RaycastHit hit)
        {
            hit = default; if (l.Count == 0) return false;
            hit = l[0]; foreach (var h in l) if (h.distance < hit.distance) hit = h; return true;
        }
        static int Fill(List<RaycastHit> l, RaycastHit[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(l.Count, results.Length); for (int i = 0; i < n; i++) results[i] = l[i]; return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // ---- sweeps (sphere and capsule) ----
        static List<RaycastHit> SweepAll(Vector3 a, Vector3 b, float r, Vector3 direction, float max, int mask, QueryTriggerInteraction q, bool withInitial)
        {
            var list = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return list;
            Vector3 dir = direction.normalized;
            var probe = PhysicsShape.Capsule(a, b, r);
            var region = Swept(probe.WorldBounds(), dir, max);
            foreach (var c in AllColliders())
            {
                if (!Accept(c, mask, q)) continue;
                var s = c.Shape();
                if (!s.WorldBounds().Intersects(region)) continue;
                int res = s.Sweep(a, b, r, dir, max, out float d, out Vector3 n, out Vector3 p);
                if (res == 1) list.Add(new RaycastHit(c, p, n, d));
                else if (res == 2 && withInitial) list.Add(new RaycastHit(c, Vector3.zero, -dir, 0f));
            }
            return list;
        }
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(SweepAll(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SweepAll(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        // ---- overlaps ----
        static List<Collider> OverlapCapsuleList(Vector3 a, Vector3 b, float r, int mask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            var region = PhysicsShape.Capsule(a, b, r).WorldBounds();
            foreach (var c in AllColliders())
            {
                if (!Accept(c, mask, q)) continue;
                var s = c.Shape();
                if (s.WorldBounds().Intersects(region) && s.SegmentDistance(a, b, out _, out _) <= r) list.Add(c);
            }
            return list;
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var l = OverlapCapsuleList(position, position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(l.Count, results?.Length ?? 0); for (int i = 0; i < n; i++) results[i] = l[i]; return n;
        }

        // Nearest blocking contact for a moving capsule shape (character controller).
        internal static bool SweepNearest(PhysicsShape me, Vector3 dir, float max, List<Solid> world, out float dist, out Vector3 normal)
        {
            dist = float.PositiveInfinity; normal = Vector3.up; bool any = false;
            var region = Swept(me.WorldBounds(), dir, max);
            foreach (var e in world)
            {
                if (!e.b.Intersects(region)) continue;
                int res = e.s.Sweep(me.A, me.B, me.R, dir, max, out float d, out Vector3 n, out _);
                if (res == 2) { n = e.s.PushNormal(me.A, me.B); if (Vector3.Dot(n, dir) >= 0) continue; d = 0; res = 1; }
                if (res == 1 && d < dist) { dist = d; normal = n; any = true; }
            }
            return any;
        }

        // ---- simulation step ----
        public static void Simulate(float step)
        {
            if (step <= 0) return;
            List<Solid> world = null;
            foreach (var rb in SceneRegistry.Components<Rigidbody>().ToList())
                if (rb != null && rb.gameObject != null && rb.gameObject.activeInHierarchy && !rb.isKinematic) rb.Step(step, world ??= Solids(null));
        }
    }

    // A collider's world shape: an oriented box, or a capsule (segment A-B with radius R; a sphere when A == B).
    internal struct PhysicsShape
    {
        public bool IsBox; public Vector3 C, H; public Quaternion Q; public Vector3 A, B; public float R;

        public static PhysicsShape Box(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 s = t.lossyScale;
            return new PhysicsShape { IsBox = true, C = t.TransformPoint(center), Q = t.rotation, H = new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f };
        }
        public static PhysicsShape Capsule(Vector3 a, Vector3 b, float r) => new PhysicsShape { A = a, B = b, R = Mathf.Max(0, r), Q = Quaternion.identity };
        public static PhysicsShape CapsuleOf(Transform t, Vector3 center, float radius, float height, int direction)
        {
            Vector3 s = t.lossyScale; s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            float axisScale = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
            float radScale = direction == 0 ? Mathf.Max(s.y, s.z) : direction == 2 ? Mathf.Max(s.x, s.y) : Mathf.Max(s.x, s.z);
            float r = radius * radScale, half = Mathf.Max(0f, height * axisScale * 0.5f - r);
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            Vector3 c = t.TransformPoint(center), w = (t.rotation * axis) * half;
            return Capsule(c - w, c + w, r);
        }

        public Bounds WorldBounds()
        {
            if (!IsBox) { var b = new Bounds(A, Vector3.zero); b.Encapsulate(B); b.Expand(R * 2f); return b; }
            Vector3 ax = Q * Vector3.right, ay = Q * Vector3.up, az = Q * Vector3.forward;
            Vector3 e = new Vector3(
                Mathf.Abs(ax.x) * H.x + Mathf.Abs(ay.x) * H.y + Mathf.Abs(az.x) * H.z,
                Mathf.Abs(ax.y) * H.x + Mathf.Abs(ay.y) * H.y + Mathf.Abs(az.y) * H.z,
                Mathf.Abs(ax.z) * H.x + Mathf.Abs(ay.z) * H.y + Mathf.Abs(az.z) * H.z);
            return new Bounds(C, e * 2f);
        }

        static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a; float l = ab.sqrMagnitude; if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            if (IsBox)
            {
                Vector3 l = Quaternion.Inverse(Q) * (p - C);
                l = new Vector3(Mathf.Clamp(l.x, -H.x, H.x), Mathf.Clamp(l.y, -H.y, H.y), Mathf.Clamp(l.z, -H.z, H.z));
                return C + Q * l;
            }
            Vector3 s = OnSegment(A, B, p), d = p - s; float m = d.magnitude;
            return m <= R ? p : s + d / m * R;
        }

        // Direction out of the shape for a point inside it.
        public Vector3 OutwardNormal(Vector3 p)
        {
            if (IsBox)
            {
                Vector3 l = Quaternion.Inverse(Q) * (p - C); int best = 0; float gap = float.MaxValue;
                for (int i = 0; i < 3; i++) { float g = H[i] - Mathf.Abs(l[i]); if (g < gap) { gap = g; best = i; } }
                Vector3 n = Vector3.zero; n[best] = l[best] >= 0 ? 1 : -1; return Q * n;
            }
            Vector3 d = p - OnSegment(A, B, p); return d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.up;
        }

        // Direction pushing a capsule (a-b) out of this shape.
        public Vector3 PushNormal(Vector3 a, Vector3 b)
        {
            SegmentDistance(a, b, out Vector3 onSeg, out Vector3 onShape);
            Vector3 d = onSeg - onShape; return d.sqrMagnitude > 1e-10f ? d.normalized : OutwardNormal(onSeg);
        }

        // Distance between segment a-b and the shape (0 when they meet).
        public float SegmentDistance(Vector3 a, Vector3 b, out Vector3 onSeg, out Vector3 onShape)
        {
            if (!IsBox)
            {
                ClosestSegSeg(a, b, A, B, out onSeg, out Vector3 q);
                Vector3 d = onSeg - q; float m = d.magnitude;
                if (m <= R) { onShape = onSeg; return 0f; }
                onShape = q + d / m * R; return m - R;
            }
            if ((b - a).sqrMagnitude < 1e-12f) { onSeg = a; onShape = ClosestPoint(a); return (onShape - a).magnitude; }
            float lo = 0, hi = 1;
            for (int i = 0; i < 28 && hi - lo > 1e-5f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                Vector3 p1 = Vector3.LerpUnclamped(a, b, m1), p2 = Vector3.LerpUnclamped(a, b, m2);
                if ((ClosestPoint(p1) - p1).sqrMagnitude <= (ClosestPoint(p2) - p2).sqrMagnitude) hi = m2; else lo = m1;
            }
            onSeg = Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f); onShape = ClosestPoint(onSeg);
            return (onShape - onSeg).magnitude;
        }

        static void ClosestSegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
            if (a <= 1e-12f && e <= 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a <= 1e-12f) { s = 0; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den != 0 ? Mathf.Clamp01((b * f - c * e) / den) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Mathf.Clamp01(-c / a); } else if (t > 1) { t = 1; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }

        // Ray against the shape; a ray that starts inside does not hit (like the engine).
        public bool Raycast(Vector3 o, Vector3 dir, float max, out float dist, out Vector3 normal)
        {
            dist = 0; normal = Vector3.up;
            if (IsBox)
            {
                Quaternion inv = Quaternion.Inverse(Q);
                Vector3 lo = inv * (o - C), ld = inv * dir;
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1;
                for (int i = 0; i < 3; i++)
                {
                    if (Mathf.Abs(ld[i]) < 1e-12f) { if (lo[i] < -H[i] || lo[i] > H[i]) return false; continue; }
                    float t1 = (-H[i] - lo[i]) / ld[i], t2 = (H[i] - lo[i]) / ld[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tmin) { tmin = t1; axis = i; }
                    if (t2 < tmax) tmax = t2;
                    if (tmin > tmax) return false;
                }
                if (axis < 0 || tmin < 0 || tmin > max) return false;
                Vector3 n = Vector3.zero; n[axis] = ld[axis] > 0 ? -1 : 1;
                dist = tmin; normal = Q * n; return true;
            }
            if ((o - OnSegment(A, B, o)).sqrMagnitude < R * R) return false;
            float best = float.PositiveInfinity; Vector3 bn = Vector3.up; float rr = R;
            void Sphere(Vector3 c)
            {
                Vector3 m = o - c; float b = Vector3.Dot(m, dir), cc = Vector3.Dot(m, m) - rr * rr;
                if (cc > 0 && b > 0) return; float disc = b * b - cc; if (disc < 0) return;
                float t = -b - Mathf.Sqrt(disc); if (t >= 0 && t < best) { best = t; bn = (o + dir * t - c).normalized; }
            }
            Sphere(A); if (B != A) Sphere(B);
            Vector3 ab = B - A; float L = ab.magnitude;
            if (L > 1e-6f)
            {
                Vector3 u = ab / L, m = o - A;
                Vector3 dp = dir - u * Vector3.Dot(dir, u), mp = m - u * Vector3.Dot(m, u);
                float qa = Vector3.Dot(dp, dp), qb = Vector3.Dot(mp, dp), qc = Vector3.Dot(mp, mp) - R * R;
                if (qa > 1e-12f)
                {
                    float disc = qb * qb - qa * qc;
                    if (disc >= 0)
                    {
                        float t = (-qb - Mathf.Sqrt(disc)) / qa;
                        if (t >= 0) { float h = Vector3.Dot(m + dir * t, u); if (h >= 0 && h <= L && t < best) { best = t; bn = (o + dir * t - (A + u * h)).normalized; } }
                    }
                }
            }
            if (best > max) return false;
            dist = best; normal = bn; return true;
        }

        // Sweep capsule (a-b, radius r) along dir: 0 no hit, 1 hit (dist, normal, point), 2 overlapping at the start.
        public int Sweep(Vector3 a, Vector3 b, float r, Vector3 dir, float max, out float dist, out Vector3 normal, out Vector3 point)
        {
            const float eps = 1e-4f;
            // Sweeps longer than 1e5 units, or infinite ones, are cut to 1e5 here, so nothing
            // beyond that is reported; Unity places no such limit on an infinite maxDistance.
            if (float.IsInfinity(max) || max > 1e5f) max = 1e5f;
            dist = 0; normal = -dir; point = Vector3.zero;
            float t = 0;
            for (int iter = 0; iter < 2000; iter++)
            {
                Vector3 off = dir * t;
                float d = SegmentDistance(a + off, b + off, out Vector3 onSeg, out Vector3 onShape) - r;
                if (float.IsNaN(d)) return 0;
                if (d <= eps)
                {
                    Vector3 n = onSeg - onShape;
                    n = n.sqrMagnitude > 1e-12f ? n.normalized : OutwardNormal(onSeg);
                    if (t == 0 && d < -eps) return 2;
                    if (Vector3.Dot(dir, n) >= 0) return 0;
                    dist = t; normal = n; point = onShape; return 1;
                }
                // Moving parallel to or away from the nearest feature of a convex shape never reaches it.
                Vector3 away = onSeg - onShape;
                if (Vector3.Dot(dir, away) >= -1e-7f * away.magnitude) return 0;
                t += d;
                if (t > max) return 0;
            }
            // After 2000 marching steps without contact, the sweep still reports a hit at the
            // distance reached so far; Unity's casts report only real contacts.
            Vector3 o2 = dir * t; SegmentDistance(a + o2, b + o2, out Vector3 s2, out Vector3 p2);
            dist = t; point = p2; normal = (s2 - p2).sqrMagnitude > 1e-12f ? (s2 - p2).normalized : -dir; return 1;
        }
    }
}
