// Stand-in for the Unity engine: Mesh (real vertex data, bounds and normals), MeshFilter and the primitive meshes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = Array.Empty<Vector3>(), normalArray = Array.Empty<Vector3>();
        Vector2[] uv0 = Array.Empty<Vector2>();
        readonly List<int[]> subMeshes = new List<int[]> { Array.Empty<int>() };
        Bounds meshBounds;

        public Mesh() { name = ""; }

        /// <summary>
        /// Read-only here, whereas Unity's Mesh.bounds can also be assigned. Bounds change only
        /// through the vertices setter, SetTriangles with calculateBounds, or RecalculateBounds.
        /// </summary>
        public Bounds bounds => meshBounds;

        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set { vertexArray = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone(); RecalculateBounds(); }
        }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = Checked(value); }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = Checked(value); }

        // Per-vertex channels must match the vertex count (or be empty), as the engine demands.
        T[] Checked<T>(T[] value)
        {
            if (value == null || value.Length == 0) return Array.Empty<T>();
            if (value.Length != vertexArray.Length)
            {
                Debug.LogError("Mesh.normals/uv/colors is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return Array.Empty<T>();
            }
            return (T[])value.Clone();
        }

        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }
        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                value = Math.Max(1, value);
                while (subMeshes.Count < value) subMeshes.Add(Array.Empty<int>());
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
            }
        }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true);
        public void SetTriangles(int[] indices, int submesh, bool calculateBounds)
        {
            CheckSub(submesh);
            indices ??= Array.Empty<int>();
            if (indices.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            foreach (int i in indices)
                if (i < 0 || i >= vertexArray.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + indices.Length + ", VertexCount: " + vertexArray.Length);
                    return;
                }
            subMeshes[submesh] = (int[])indices.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        int CheckSub(int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Count) throw new IndexOutOfRangeException("Mesh submesh index " + submesh + " is out of range (" + subMeshes.Count + ").");
            return submesh;
        }

        /// <summary>
        /// Empty here. In Unity it only hints that the mesh will be updated often, so the mesh data
        /// reads the same either way.
        /// </summary>
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { meshBounds = default; return; }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            foreach (var v in vertexArray) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            meshBounds = new Bounds((min + max) * .5f, max - min);
        }

        /// <summary>Area-weighted face normals summed per vertex (vertices are not welded, as in the engine).</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[vertexArray.Length];
            for (int s = 0; s < subMeshes.Count; s++)
            {
                int[] t = subMeshes[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = vertexArray[t[i]], b = vertexArray[t[i + 1]], c = vertexArray[t[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].sqrMagnitude > 0 ? n[i].normalized : Vector3.zero;
            normalArray = n;
        }

        // ---- Built-in primitive meshes (shared, as the engine shares them) ----
        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();

        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out var cached) && !(cached is null) && cached) return cached;
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var (n, u, v) in new[] {
                        (Vector3.forward, Vector3.left, Vector3.up), (Vector3.back, Vector3.right, Vector3.up),
                        (Vector3.up, Vector3.right, Vector3.forward), (Vector3.down, Vector3.right, Vector3.back),
                        (Vector3.left, Vector3.back, Vector3.up), (Vector3.right, Vector3.forward, Vector3.up) })
                        b.Quad(n * .5f, u * .5f, v * .5f, n);
                    break;
                case PrimitiveType.Quad: b.Quad(Vector3.zero, Vector3.right * .5f, Vector3.up * .5f, Vector3.back); break;
                case PrimitiveType.Plane: b.Grid(10, 10f); break;
                // A 16 by 8 grid of 9 rings of 17 vertices, 153 in all, which is far coarser than
                // Unity's built-in sphere. Vertex and triangle counts, normals and UVs therefore
                // differ, while the radius of 0.5 matches.
                case PrimitiveType.Sphere: b.Revolve(16, 8, a => (Mathf.Sin(a) * .5f, -Mathf.Cos(a) * .5f), Mathf.PI); break;
                case PrimitiveType.Capsule:
                    // Also coarser than Unity's capsule, with 11 rings of 17 vertices, 187 in all,
                    // so counts and UVs differ from the engine's mesh.
                    b.Revolve(16, 10, a =>
                    {
                        // Lower hemisphere (a in 0..π/2), straight side, upper hemisphere; total height 2, radius 0.5.
                        float t = a / Mathf.PI * 10f;
                        if (t <= 4f) { float q = t / 4f * Mathf.PI * .5f; return (Mathf.Sin(q) * .5f, -.5f - Mathf.Cos(q) * .5f); }
                        if (t <= 6f) return (.5f, Mathf.Lerp(-.5f, .5f, (t - 4f) / 2f));
                        float p = (t - 6f) / 4f * Mathf.PI * .5f; return (Mathf.Cos(p) * .5f, .5f + Mathf.Sin(p) * .5f);
                    }, Mathf.PI);
                    break;
                case PrimitiveType.Cylinder: b.Cylinder(20); break;
            }
            var mesh = b.Build(type.ToString());
            Object.DontDestroyOnLoad(mesh);
            primitives[type] = mesh;
            return mesh;
        }

        sealed class Builder
        {
            readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> t = new List<int>();

            public void Quad(Vector3 c, Vector3 u, Vector3 w, Vector3 normal)
            {
                int i = v.Count;
                v.Add(c - u - w); v.Add(c + u - w); v.Add(c + u + w); v.Add(c - u + w);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(0, 1));
                for (int k = 0; k < 4; k++) n.Add(normal);
                // Clockwise seen from the normal side, which is the engine's front face.
                Tri(i, i + 2, i + 1, normal); Tri(i, i + 3, i + 2, normal);
            }
            // Adds the triangle in the winding whose Cross(b-a, c-a) points along the wanted normal (the engine's front face).
            void Tri(int a, int b, int c, Vector3 normal)
            {
                Vector3 cross = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (Vector3.Dot(cross, normal) >= 0) { t.Add(a); t.Add(b); t.Add(c); }
                else { t.Add(a); t.Add(c); t.Add(b); }
            }
            public void Grid(int cells, float size)
            {
                for (int z = 0; z <= cells; z++)
                    for (int x = 0; x <= cells; x++)
                    {
                        v.Add(new Vector3((x / (float)cells - .5f) * size, 0, (z / (float)cells - .5f) * size));
                        n.Add(Vector3.up); uv.Add(new Vector2(x / (float)cells, z / (float)cells));
                    }
                for (int z = 0; z < cells; z++)
                    for (int x = 0; x < cells; x++)
                    {
                        int i = z * (cells + 1) + x;
                        Tri(i, i + cells + 1, i + 1, Vector3.up); Tri(i + 1, i + cells + 1, i + cells + 2, Vector3.up);
                    }
            }
            // A surface of revolution around Y: profile(a) gives (radius, y) for a in 0..range.
            public void Revolve(int around, int rows, Func<float, (float r, float y)> profile, float range)
            {
                int start = v.Count;
                for (int j = 0; j <= rows; j++)
                {
                    var (r, y) = profile(range * j / rows);
                    for (int i = 0; i <= around; i++)
                    {
                        float a = 2f * Mathf.PI * i / around;
                        var p = new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
                        v.Add(p); uv.Add(new Vector2(i / (float)around, j / (float)rows));
                        n.Add(p.sqrMagnitude > 0 ? p.normalized : Vector3.up);
                    }
                }
                for (int j = 0; j < rows; j++)
                    for (int i = 0; i < around; i++)
                    {
                        int a = start + j * (around + 1) + i, b = a + around + 1;
                        Vector3 outward = v[a] + v[b + 1];
                        outward.y = 0;
                        if (outward.sqrMagnitude < 1e-8f) outward = v[a].y > 0 ? Vector3.up : Vector3.down;
                        Tri(a, b, a + 1, outward); Tri(a + 1, b, b + 1, outward);
                    }
            }
            public void Cylinder(int around)
            {
                Revolve(around, 1, a => (.5f, a < .5f ? -1f : 1f), 1f);
                foreach (float y in new[] { -1f, 1f })
                {
                    int centre = v.Count;
                    Vector3 normal = new Vector3(0, y, 0);
                    v.Add(new Vector3(0, y, 0)); n.Add(normal); uv.Add(new Vector2(.5f, .5f));
                    for (int i = 0; i <= around; i++)
                    {
                        float a = 2f * Mathf.PI * i / around;
                        v.Add(new Vector3(Mathf.Cos(a) * .5f, y, Mathf.Sin(a) * .5f)); n.Add(normal);
                        uv.Add(new Vector2(Mathf.Cos(a) * .5f + .5f, Mathf.Sin(a) * .5f + .5f));
                    }
                    for (int i = 0; i < around; i++) Tri(centre, centre + 1 + i, centre + 2 + i, normal);
                }
            }
            public Mesh Build(string name)
            {
                var m = new Mesh { name = name };
                m.vertices = v.ToArray(); m.normals = n.ToArray(); m.uv = uv.ToArray(); m.triangles = t.ToArray();
                return m;
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        /// <summary>
        /// Only the shared reference is kept here. Unity's MeshFilter also offers mesh, which hands
        /// out a copy owned by that filter.
        /// </summary>
        public Mesh sharedMesh { get; set; }
    }
}
