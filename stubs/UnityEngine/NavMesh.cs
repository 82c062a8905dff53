// Stand-in for the Unity engine: UnityEngine.AI (NavMesh with built area bounds, straight paths between points on the mesh, NavMeshAgent walking its path).
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathInvalid = 2 }
    public enum NavMeshCollectGeometry { PhysicsColliders = 1 }
    public enum NavMeshBuildSourceShape { Box = 2 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
        public float minRegionArea { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
        public int tileSize { get; set; }
    }

    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public int area { get; set; }
        public Object sourceObject { get; set; }
        public Component component { get; set; }
    }

    public struct NavMeshBuildMarkup { }

    public class NavMeshData : Object
    {
        public Bounds sourceBounds { get; internal set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public NavMeshData() { }
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData data; internal int id;
        public bool valid => data != null && NavMesh.instances.ContainsKey(id);
        public void Remove() { NavMesh.instances.Remove(id); }
    }

    public static class NavMeshBuilder
    {
        /// <summary>
        /// Every non-trigger collider in the layer mask becomes a Box source the size of its world
        /// bounds, whatever its shape, and geometry and markups are ignored; Unity keeps the
        /// collider's own shape.
        /// </summary>
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            foreach (var c in Physics.AllColliders())
            {
                if (c.isTrigger || (includedLayerMask & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.bounds;
                if (!b.Intersects(includedWorldBounds)) continue;
                results.Add(new NavMeshBuildSource { transform = Matrix4x4.TRS(b.center, Quaternion.identity, Vector3.one), size = b.size, shape = NavMeshBuildSourceShape.Box, area = defaultArea, sourceObject = c, component = c });
            }
        }
        /// <summary>
        /// The settings and sources are ignored and no surface is built: the data holds only the
        /// bounds, so the whole box counts as navmesh, whereas Unity builds walkable polygons from
        /// the sources.
        /// </summary>
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            var data = new NavMeshData { position = position, rotation = rotation };
            data.sourceBounds = new Bounds(position + rotation * localBounds.center, localBounds.size);
            return data;
        }
    }

    public class NavMeshPath
    {
        internal Vector3[] m_Corners = Array.Empty<Vector3>();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners => (Vector3[])m_Corners.Clone();
        public void ClearCorners() { m_Corners = Array.Empty<Vector3>(); status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly Dictionary<int, NavMeshData> instances = new Dictionary<int, NavMeshData>();
        static int nextId = 1;

        public static NavMeshDataInstance AddNavMeshData(NavMeshData data)
        {
            if (data == null) return default;
            int id = nextId++; instances[id] = data;
            return new NavMeshDataInstance { data = data, id = id };
        }
        internal static void ResetState() { instances.Clear(); }
        /// <summary>
        /// The index is ignored and the same fixed settings come back for any index, unlike Unity,
        /// which returns the settings stored at that index.
        /// </summary>
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => new NavMeshBuildSettings { agentTypeID = 0, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.4f, minRegionArea = 2f, voxelSize = 0.1666667f, tileSize = 256 };

        // A point lies on the navmesh when it is inside the bounds of any built, live navmesh data.
        internal static bool OnMesh(Vector3 p, float slack)
        {
            foreach (var d in instances.Values)
            {
                if (d == null) continue;
                Bounds b = d.sourceBounds; b.Expand(slack * 2f);
                if (b.Contains(p)) return true;
            }
            return false;
        }
        /// <summary>
        /// The area mask is ignored, and a point inside any bounds is returned as it is rather than
        /// projected onto the walkable surface as in Unity.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            if (OnMesh(sourcePosition, 0f) || (maxDistance > 0 && OnMesh(sourcePosition, maxDistance) && Clamp(sourcePosition, out Vector3 p, maxDistance)))
            {
                Vector3 pos = OnMesh(sourcePosition, 0f) ? sourcePosition : ClampedInside(sourcePosition);
                hit = new NavMeshHit { position = pos, normal = Vector3.up, distance = (pos - sourcePosition).magnitude, mask = 1, hit = true };
                return true;
            }
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            return false;
        }
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
            => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);
        static bool Clamp(Vector3 p, out Vector3 r, float max) { r = ClampedInside(p); return (r - p).magnitude <= max; }
        static Vector3 ClampedInside(Vector3 p)
        {
            Vector3 best = p; float bd = float.PositiveInfinity;
            foreach (var d in instances.Values)
            {
                if (d == null) continue;
                Vector3 c = d.sourceBounds.ClosestPoint(p); float dd = (c - p).sqrMagnitude;
                if (dd < bd) { bd = dd; best = c; }
            }
            return best;
        }

        /// <summary>
        /// The area mask is not used, and the path never bends around obstacles or comes back
        /// partial, as a Unity path can.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) return false;
            // A straight line, found only when both ends lie on the navmesh (the rule of OnMesh); else no path.
            if (!OnMesh(sourcePosition, 0f) || !OnMesh(targetPosition, 0f)) { path.ClearCorners(); return false; }
            path.m_Corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public float angularSpeed = 120f;
        public float acceleration = 8f;
        public float stoppingDistance;
        public bool autoBraking = true;
        public float radius = 0.5f;
        public float height = 2f;
        public float baseOffset;
        public int agentTypeID;
        public int areaMask = NavMesh.AllAreas;
        public int avoidancePriority = 50;
        public bool updatePosition = true;
        public bool updateRotation = true;
        public bool isStopped;

        Vector3[] corners = Array.Empty<Vector3>();
        int cornerIndex;
        bool hasDest;
        Vector3 vel, simPos;
        bool simValid;
        int requestFrame = -1;

        /// <summary>
        /// Only the enabled and active states are checked in this stub; Unity also requires the
        /// agent to be placed on a navmesh.
        /// </summary>
        public bool isOnNavMesh => enabled && gameObject != null && gameObject.activeInHierarchy;
        public bool pathPending => hasDest && requestFrame == Time.frameCount;
        public Vector3 velocity => vel;
        Vector3 Position => simValid && !updatePosition ? simPos : transform.position - Vector3.up * baseOffset;
        public float remainingDistance
        {
            get
            {
                if (!hasDest) return 0f;
                float d = 0; Vector3 p = Position;
                for (int i = cornerIndex; i < corners.Length; i++) { d += Vector3.Distance(p, corners[i]); p = corners[i]; }
                return d;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            // A destination off the navmesh has no path: the agent does not set off.
            if (!isOnNavMesh || !NavMesh.OnMesh(target, 0f)) return false;
            hasDest = true; corners = new[] { target }; cornerIndex = 0; requestFrame = Time.frameCount;
            return true;
        }
        public bool SetPath(NavMeshPath p)
        {
            if (p == null || p.status == NavMeshPathStatus.PathInvalid || p.m_Corners.Length == 0) { ResetPath(); return false; }
            var c = p.m_Corners; int start = c.Length > 1 ? 1 : 0;
            corners = new Vector3[c.Length - start]; Array.Copy(c, start, corners, 0, corners.Length);
            cornerIndex = 0; hasDest = true; requestFrame = -1;
            return true;
        }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath p)
        {
            if (!isOnNavMesh || p == null) return false;
            if (!NavMesh.OnMesh(targetPosition, 0f)) { p.ClearCorners(); return false; }
            p.m_Corners = new[] { Position, targetPosition }; p.status = NavMeshPathStatus.PathComplete; return true;
        }
        public void ResetPath() { hasDest = false; corners = Array.Empty<Vector3>(); cornerIndex = 0; vel = Vector3.zero; }

        /// <summary>
        /// The agent moves straight from corner to corner; radius, height and avoidancePriority
        /// play no part, so agents do not steer around each other as they do in Unity.
        /// </summary>
        internal override void EngineUpdate()
        {
            float dt = Time.deltaTime;
            if (dt <= 0 || !hasDest) { vel = Vector3.zero; return; }
            Vector3 p = Position;
            // Skip corners already reached.
            while (cornerIndex < corners.Length - 1 && (corners[cornerIndex] - p).sqrMagnitude < 1e-6f) cornerIndex++;
            float remaining = remainingDistance;
            if (cornerIndex >= corners.Length || remaining <= Mathf.Max(stoppingDistance, 1e-4f))
            {
                if (cornerIndex >= corners.Length - 1 && remaining <= 1e-4f) cornerIndex = corners.Length;
                vel = Vector3.MoveTowards(vel, Vector3.zero, acceleration * dt); if (stoppingDistance <= 0) vel = Vector3.zero;
                return;
            }
            Vector3 target = corners[cornerIndex], to = target - p;
            float targetSpeed = speed;
            if (autoBraking && acceleration > 0) targetSpeed = Mathf.Min(speed, Mathf.Sqrt(2f * acceleration * Mathf.Max(0f, remaining - stoppingDistance)) + 0.05f);
            if (isStopped) { vel = Vector3.MoveTowards(vel, Vector3.zero, acceleration * dt); }
            else
            {
                Vector3 want = to.normalized * targetSpeed;
                vel = acceleration > 0 ? Vector3.MoveTowards(vel, want, acceleration * dt) : want;
                // Keep moving along the path toward the current corner.
                if (Vector3.Dot(vel, to) < 0) vel = want;
            }
            float step = vel.magnitude * dt;
            Vector3 np;
            if (step >= to.magnitude) { np = target; cornerIndex++; }
            else np = p + to.normalized * step;
            if (cornerIndex >= corners.Length && stoppingDistance <= 0) vel = Vector3.zero;
            simPos = np; simValid = true;
            if (updatePosition) { transform.position = np + Vector3.up * baseOffset; simValid = false; }
            Vector3 flat = new Vector3(to.x, 0, to.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f && !isStopped)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
        }
    }
}
