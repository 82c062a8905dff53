// Stand-in for the Unity engine: Collider, BoxCollider, SphereCollider, CapsuleCollider, MeshCollider, CharacterController.
using System;

namespace UnityEngine
{
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class Collider : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger;
        public Rigidbody attachedRigidbody => gameObject != null ? GetComponentInParent<Rigidbody>() : null;
        // A collider takes part in queries only when enabled on an active object.
        internal bool Live => m_Enabled && this && gameObject != null && gameObject.activeInHierarchy && HasShape;
        internal virtual bool HasShape => true;
        internal virtual PhysicsShape Shape() => default;
        public Bounds bounds => Shape().WorldBounds();
        public Vector3 ClosestPoint(Vector3 position) => Shape().ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
        internal override PhysicsShape Shape() => PhysicsShape.Box(transform, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        internal override PhysicsShape Shape()
        {
            Vector3 s = transform.lossyScale; float k = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            Vector3 c = transform.TransformPoint(center);
            return PhysicsShape.Capsule(c, c, radius * k);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
        internal override PhysicsShape Shape() => PhysicsShape.CapsuleOf(transform, center, radius, height, direction);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        // Like the engine, a collider without a mesh takes the one of its MeshFilter.
        internal override bool HasShape
        {
            get { if (sharedMesh == null && gameObject != null) { var f = GetComponent<MeshFilter>(); if (f != null) sharedMesh = f.sharedMesh; } return sharedMesh != null; }
        }
        /// <summary>
        /// The shape is the mesh's local bounding box, not its triangles or convex hull as in
        /// Unity, so queries also hit the box's empty space around a concave or rounded mesh.
        /// </summary>
        internal override PhysicsShape Shape()
        {
            if (!HasShape) return PhysicsShape.Box(transform, Vector3.zero, Vector3.zero);
            Bounds b = sharedMesh.bounds;
            return PhysicsShape.Box(transform, b.center, b.size);
        }
    }

    public class CharacterController : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;
        public float slopeLimit = 45f;
        public float stepOffset = 0.3f;
        public bool detectCollisions = true;
        public bool enableOverlapRecovery = true;
        public bool isGrounded { get; private set; }
        internal override PhysicsShape Shape() => PhysicsShape.CapsuleOf(transform, center, radius, height, 1);

        public CollisionFlags Move(Vector3 motion)
        {
            // A disabled or inactive controller returns None silently here; Unity also logs an
            // error for Move on an inactive controller.
            if (!Live || float.IsNaN(motion.x) || float.IsNaN(motion.y) || float.IsNaN(motion.z)) return CollisionFlags.None;
            CollisionFlags flags = CollisionFlags.None;
            // This fixed 0.002 gap stands where Unity uses skinWidth, a settable value that
            // defaults to 0.08; this stub has no skinWidth.
            const float contact = 0.002f;
            var world = Physics.Solids(this);
            Depenetrate(world);
            Vector3 remaining = motion;
            for (int iter = 0; iter < 4 && remaining.sqrMagnitude > 1e-12f; iter++)
            {
                PhysicsShape me = Shape();
                float dist = remaining.magnitude; Vector3 dir = remaining / dist;
                if (!Physics.SweepNearest(me, dir, dist + contact, world, out float hitDist, out Vector3 normal))
                {
                    transform.position += remaining; break;
                }
                // No OnControllerColliderHit message is sent for this hit, unlike Unity, which
                // sends one to the controller's scripts.
                float travel = Mathf.Max(0f, hitDist - contact);
                transform.position += dir * travel;
                if (normal.y > Mathf.Cos(slopeLimit * Mathf.Deg2Rad) - 0.01f) flags |= CollisionFlags.Below;
                else if (normal.y < -0.5f) flags |= CollisionFlags.Above;
                else flags |= CollisionFlags.Sides;
                remaining = dir * (dist - travel);
                remaining -= normal * Vector3.Dot(remaining, normal);
                // Walking into a low edge: step up when the obstacle is lower than stepOffset.
                if ((flags & CollisionFlags.Sides) != 0 && isGrounded && iter == 0 && stepOffset > 0 && Mathf.Abs(normal.y) < 0.3f)
                {
                    Vector3 horiz = new Vector3(dir.x, 0, dir.z) * (dist - travel);
                    if (horiz.sqrMagnitude > 1e-8f && TryStep(horiz, world)) { remaining = Vector3.zero; flags &= ~CollisionFlags.Sides; flags |= CollisionFlags.Below; }
                }
            }
            // Ground probe: a small downward motion that was fully used still counts as grounded if in contact.
            if ((flags & CollisionFlags.Below) == 0 && motion.y <= 0f)
            {
                if (Physics.SweepNearest(Shape(), Vector3.down, contact * 2f + 0.001f, world, out _, out Vector3 n) && n.y > 0.3f) flags |= CollisionFlags.Below;
            }
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }

        bool TryStep(Vector3 horiz, System.Collections.Generic.List<Physics.Solid> world)
        {
            Vector3 save = transform.position;
            const float contact = 0.002f;
            if (Physics.SweepNearest(Shape(), Vector3.up, stepOffset + contact, world, out _, out _)) return false;
            transform.position += Vector3.up * stepOffset;
            float h = horiz.magnitude;
            if (Physics.SweepNearest(Shape(), horiz / h, h + contact, world, out _, out _)) { transform.position = save; return false; }
            transform.position += horiz;
            if (Physics.SweepNearest(Shape(), Vector3.down, stepOffset + contact, world, out float down, out Vector3 n) && n.y > 0.5f)
            { transform.position += Vector3.down * Mathf.Max(0, down - contact); return true; }
            transform.position = save; return false;
        }

        void Depenetrate(System.Collections.Generic.List<Physics.Solid> world)
        {
            if (!enableOverlapRecovery) return;
            for (int pass = 0; pass < 3; pass++)
            {
                PhysicsShape me = Shape(); bool moved = false;
                Bounds mb = me.WorldBounds();
                foreach (var other in world)
                {
                    if (!other.b.Intersects(mb)) continue;
                    PhysicsShape os = other.s;
                    if (os.SegmentDistance(me.A, me.B, out Vector3 onSeg, out Vector3 onShape) is float d && d < me.R - 1e-4f)
                    {
                        Vector3 n = onSeg - onShape;
                        if (d < 1e-5f) n = os.OutwardNormal(onSeg); else n /= d;
                        transform.position += n * (me.R - d + 1e-4f); moved = true; me = Shape();
                    }
                }
                if (!moved) break;
            }
        }
    }
}
