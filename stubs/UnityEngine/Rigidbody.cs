// Stand-in for the Unity engine: Rigidbody and its enums (gravity, damping, forces, resting on what it hits).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezeRotation = 112
    }
    public enum RigidbodyInterpolation { Interpolate = 1 }
    public enum CollisionDetectionMode { ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public float linearDamping;
        public float angularDamping = 0.05f;
        public bool useGravity = true;
        public bool detectCollisions = true;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public float maxAngularVelocity = 7f;
        public Vector3 centerOfMass;

        bool m_Kinematic;
        public bool isKinematic
        {
            get => m_Kinematic;
            set { m_Kinematic = value; if (value) { m_Velocity = Vector3.zero; m_Angular = Vector3.zero; pendingV = Vector3.zero; pendingW = Vector3.zero; } else sleeping = false; }
        }
        Vector3 m_Velocity, m_Angular, pendingV, pendingW;
        bool sleeping; float restTime;
        public Vector3 linearVelocity { get => m_Velocity; set { m_Velocity = value; if (value.sqrMagnitude > 0) sleeping = false; } }
        public Vector3 angularVelocity { get => m_Angular; set { m_Angular = value; if (value.sqrMagnitude > 0) sleeping = false; } }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public void Sleep() { sleeping = true; m_Velocity = Vector3.zero; m_Angular = Vector3.zero; }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => m_Velocity + Vector3.Cross(m_Angular, worldPoint - worldCenterOfMass);

        // Velocity change of a force; Force and Acceleration act over one fixed step.
        static Vector3 Delta(Vector3 f, ForceMode mode, float m, out bool perStep)
        {
            perStep = mode == ForceMode.Force || mode == ForceMode.Acceleration;
            return mode switch { ForceMode.Force => f / m, ForceMode.Acceleration => f, ForceMode.Impulse => f / m, _ => f };
        }
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (m_Kinematic) return;
            Vector3 d = Delta(force, mode, Mathf.Max(1e-6f, mass), out bool perStep);
            if (perStep) pendingV += d * Time.fixedDeltaTime; else pendingV += d;
            sleeping = false;
        }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (m_Kinematic) return;
            // Torque is divided by mass, not by the inertia tensor Unity uses, so a body's shape
            // and size do not change how fast it spins.
            Vector3 d = Delta(torque, mode, Mathf.Max(1e-6f, mass), out bool perStep);
            if (perStep) pendingW += d * Time.fixedDeltaTime; else pendingW += d;
            sleeping = false;
        }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        List<Collider> OwnColliders() => GetComponentsInChildren<Collider>().Where(c => c.Live && !c.isTrigger && c.attachedRigidbody == this).ToList();

        // Solid colliders near the body, other than its own.
        List<PhysicsShape> Near(List<Collider> own, List<Physics.Solid> world, Bounds region)
        {
            var l = new List<PhysicsShape>();
            foreach (var e in world)
            {
                if (!e.b.Intersects(region) || own.Contains(e.c) || e.c.transform.IsChildOf(transform)) continue;
                bool skip = false; foreach (var o in own) if (Physics.GetIgnoreCollision(o, e.c)) { skip = true; break; }
                if (!skip) l.Add(e.s);
            }
            return l;
        }
        static Bounds BoundsOf(List<Collider> own) { Bounds b = own[0].bounds; for (int i = 1; i < own.Count; i++) b.Encapsulate(own[i].bounds); return b; }

        /// <summary>
        /// This stub integrates each fixed step itself. Colliders count only as the axis-aligned
        /// box around them, swept with sample rays, with no bounce, physic material or contact
        /// solver, unlike the PhysX simulation behind Unity's Rigidbody.
        /// </summary>
        internal void Step(float dt, List<Physics.Solid> world)
        {
            if (m_Kinematic) { pendingV = pendingW = Vector3.zero; return; }
            if (pendingV != Vector3.zero || pendingW != Vector3.zero) sleeping = false;
            var own = detectCollisions ? OwnColliders() : new List<Collider>();
            if (sleeping)
            {
                // A sleeping body wakes when what held it up is gone.
                if (!useGravity || own.Count == 0 || Cast(own, world, Vector3.down, 0.01f, out _, out _)) return;
                sleeping = false; restTime = 0;
            }
            Vector3 v = m_Velocity + pendingV, w = m_Angular + pendingW; pendingV = pendingW = Vector3.zero;
            if (useGravity) v += Physics.gravity * dt;
            v *= 1f / (1f + linearDamping * dt);
            w *= 1f / (1f + angularDamping * dt);
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            if ((constraints & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0;
            if ((constraints & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0;
            if ((constraints & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0;

            bool grounded = false;
            if (own.Count > 0) Depenetrate(own, world);
            Vector3 motion = v * dt;
            for (int iter = 0; iter < 3 && motion.sqrMagnitude > 1e-12f; iter++)
            {
                float len = motion.magnitude; Vector3 dir = motion / len;
                if (own.Count == 0 || !Cast(own, world, dir, len, out float hit, out Vector3 n)) { transform.position += motion; break; }
                float travel = Mathf.Max(0f, hit - 0.001f);
                transform.position += dir * travel;
                float into = Vector3.Dot(v, n);
                if (into < 0) v -= n * into;
                if (n.y > 0.5f) grounded = true;
                motion = dir * (len - travel); motion -= n * Vector3.Dot(motion, n);
            }
            if (!grounded && own.Count > 0 && v.y <= 0.01f && Cast(own, world, Vector3.down, 0.004f, out _, out Vector3 gn) && gn.y > 0.5f) grounded = true;
            bool freeRot = (constraints & RigidbodyConstraints.FreezeRotation) == 0;
            if (grounded)
            {
                // Ground friction and rolling resistance; a resting body settles onto its flattest side.
                float k = Mathf.Clamp01(1f - 8f * dt);
                // Sliding and spinning on the ground fade at fixed rates. For a 0.02 s step, k = 1
                // - 8 × 0.02 = 0.84. This ignores the colliders' physic materials, which set
                // friction in Unity.
                v = new Vector3(v.x * k, v.y, v.z * k); w *= Mathf.Clamp01(1f - 10f * dt);
                // Unity has no such settling step: a body there tips over only through contact
                // forces.
                if (freeRot) Settle(dt);
            }
            if (w.sqrMagnitude > 1e-10f && freeRot)
            {
                float ang = w.magnitude * dt * Mathf.Rad2Deg;
                transform.rotation = Quaternion.AngleAxis(ang, w.normalized) * transform.rotation;
            }
            m_Velocity = v; m_Angular = w;
            if (grounded && v.sqrMagnitude < 0.01f && w.sqrMagnitude < 0.01f) { restTime += dt; if (restTime > 0.5f) Sleep(); }
            else restTime = 0;
            // Later bodies in this step see where this one went.
            for (int i = 0; i < world.Count; i++)
                if (own.Contains(world[i].c)) { var sh = world[i].c.Shape(); world[i] = new Physics.Solid { c = world[i].c, s = sh, b = sh.WorldBounds() }; }
        }

        void Settle(float dt)
        {
            Quaternion r = transform.rotation; Vector3 best = Vector3.up; float bestDot = -2f;
            Vector3[] axes = { Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
            foreach (var a in axes) { Vector3 wa = r * a; float d = Vector3.Dot(wa, Vector3.up); if (d > bestDot) { bestDot = d; best = wa; } }
            if (bestDot > 0.99999f) return;
            Quaternion fix = Quaternion.FromToRotation(best, Vector3.up);
            transform.rotation = Quaternion.Slerp(Quaternion.identity, fix, Mathf.Clamp01(12f * dt)) * r;
        }

        // Sweep of the body's world bounds: sample rays from its leading side.
        bool Cast(List<Collider> own, List<Physics.Solid> world, Vector3 dir, float dist, out float hitDist, out Vector3 normal)
        {
            hitDist = float.PositiveInfinity; normal = Vector3.up; bool any = false;
            Bounds b = BoundsOf(own);
            const float back = 0.02f;
            Bounds region = b; region.Encapsulate(new Bounds(b.center + dir * dist, b.size)); region.Expand(0.05f);
            var others = Near(own, world, region);
            if (others.Count == 0) return false;
            Vector3 mn = b.min, mx = b.max;
            for (int ix = 0; ix <= 2; ix++) for (int iy = 0; iy <= 2; iy++) for (int iz = 0; iz <= 2; iz++)
            {
                Vector3 p = new Vector3(Mathf.Lerp(mn.x, mx.x, ix * 0.5f), Mathf.Lerp(mn.y, mx.y, iy * 0.5f), Mathf.Lerp(mn.z, mx.z, iz * 0.5f));
                if (Vector3.Dot(p - b.center, dir) < -1e-5f) continue;
                Vector3 o = p - dir * back;
                foreach (var s in others)
                {
                    if (s.Raycast(o, dir, dist + back, out float d, out Vector3 n) && d - back < hitDist && Vector3.Dot(n, dir) < 0)
                    { hitDist = Mathf.Max(0, d - back); normal = n; any = true; }
                }
            }
            return any;
        }

        // Push the body's bounds out of solid colliders along the six axes.
        void Depenetrate(List<Collider> own, List<Physics.Solid> world)
        {
            Bounds b = BoundsOf(own);
            Bounds region = b; region.Expand(0.02f);
            var others = Near(own, world, region);
            if (others.Count == 0) return;
            Vector3 e = b.extents, push = Vector3.zero;
            Vector3[] dirs = { Vector3.down, Vector3.up, Vector3.left, Vector3.right, Vector3.back, Vector3.forward };
            foreach (var d in dirs)
            {
                float ext = Mathf.Abs(Vector3.Dot(e, d));
                if (ext < 1e-4f) continue;
                foreach (var s in others)
                    if (s.Raycast(b.center, d, ext, out float h, out Vector3 n) && Vector3.Dot(n, d) < 0)
                    {
                        float depth = ext - h;
                        if (Vector3.Dot(push, -d) < depth) push = push - d * (depth - Vector3.Dot(push, -d));
                    }
            }
            if (push.sqrMagnitude > 0) transform.position += push;
        }
    }
}
