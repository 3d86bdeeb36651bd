// Stand-in for Unity's mesh data (UnityEngine.Mesh, BoneWeight, UnityEngine.Rendering.IndexFormat): written
// from how the mod and the game's stand-in call it. A mesh holds real vertices, channels and submeshes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    /// <summary>
    /// Empty, unlike Unity's BoneWeight, which carries four bone indices and four weights, so bone
    /// weights stored here hold no per-bone data.
    /// </summary>
    public struct BoneWeight { }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector4[] m_tangents = new Vector4[0];
        private Vector2[] m_uv = new Vector2[0];
        private BoneWeight[] m_boneWeights = new BoneWeight[0];
        private Matrix4x4[] m_bindposes = new Matrix4x4[0];
        private List<int[]> m_submeshes = new List<int[]> { new int[0] };
        private Bounds m_bounds;

        public Mesh() { }

        // Read-only in Unity; settable here so the game's stand-in can lock a mesh like an imported one.
        public bool isReadable { get; set; } = true;

        /// <summary>
        /// Only stored and copied here: no vertex count or index is ever checked against it,
        /// whereas in Unity the UInt16 format limits a mesh to 65535 vertices.
        /// </summary>
        public IndexFormat indexFormat { get; set; }

        public int vertexCount => m_vertices.Length;

        public Bounds bounds { get { return m_bounds; } set { m_bounds = value; } }

        // Like Unity, the array getters hand out copies, and a locked mesh hands out nothing.
        public Vector3[] vertices
        {
            get { return Read(m_vertices, "vertices"); }
            set { m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        }

        public Vector3[] normals { get { return Read(m_normals, "normals"); } set { Channel(ref m_normals, value, "normals"); } }
        public Vector4[] tangents { get { return Read(m_tangents, "tangents"); } set { Channel(ref m_tangents, value, "tangents"); } }
        public Vector2[] uv { get { return Read(m_uv, "uv"); } set { Channel(ref m_uv, value, "uv"); } }
        public BoneWeight[] boneWeights { get { return Read(m_boneWeights, "boneWeights"); } set { Channel(ref m_boneWeights, value, "boneWeights"); } }

        public Matrix4x4[] bindposes
        {
            get { return Read(m_bindposes, "bindposes"); }
            set { m_bindposes = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }
        }

        // Every submesh's indices, one after the other; setting them makes a single submesh.
        public int[] triangles
        {
            get { return Read(m_submeshes.SelectMany(s => s).ToArray(), "triangles"); }
            set
            {
                if (!Valid(value)) return;
                m_submeshes = new List<int[]> { (int[])value.Clone() };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get { return m_submeshes.Count; }
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (m_submeshes.Count < value) m_submeshes.Add(new int[0]);
                if (m_submeshes.Count > value) m_submeshes.RemoveRange(value, m_submeshes.Count - value);
            }
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            // An out-of-range submesh throws in this stub, where Unity instead logs an error and
            // leaves the mesh unchanged.
            if (submesh < 0 || submesh >= m_submeshes.Count) throw new IndexOutOfRangeException("SetTriangles: submesh " + submesh + " of " + m_submeshes.Count);
            if (!Valid(triangles)) return;
            m_submeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals.ToArray(); }
        public void SetTangents(List<Vector4> inTangents) { tangents = inTangents.ToArray(); }

        /// <summary>
        /// Unity accepts UV channels 0 to 7; this stub keeps only channel 0 and throws for any
        /// other.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel != 0) throw new NotSupportedException("Only UV channel 0 is kept here.");
            uv = uvs.ToArray();
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                m_bounds = default;
                return;
            }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            m_bounds = b;
        }

        private T[] Read<T>(T[] data, string what)
        {
            if (isReadable) return (T[])data.Clone();
            Debug.LogError("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false)");
            return new T[0];
        }

        // Unity refuses a vertex channel whose length differs from the vertex count, with an error.
        private void Channel<T>(ref T[] field, T[] value, string what)
        {
            value = value ?? new T[0];
            if (value.Length != 0 && value.Length != m_vertices.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            field = (T[])value.Clone();
        }

        private bool Valid(int[] triangles)
        {
            if (triangles == null) throw new ArgumentNullException(nameof(triangles));
            if (triangles.Length % 3 == 0 && triangles.All(i => i >= 0 && i < m_vertices.Length)) return true;
            Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices or the count is not a multiple of 3.");
            return false;
        }

        // Everything the mesh holds, taken over from another mesh (Instantiate, BakeMesh).
        internal void CopyFrom(Mesh src)
        {
            m_vertices = (Vector3[])src.m_vertices.Clone();
            m_normals = (Vector3[])src.m_normals.Clone();
            m_tangents = (Vector4[])src.m_tangents.Clone();
            m_uv = (Vector2[])src.m_uv.Clone();
            m_boneWeights = (BoneWeight[])src.m_boneWeights.Clone();
            m_bindposes = (Matrix4x4[])src.m_bindposes.Clone();
            m_submeshes = src.m_submeshes.Select(s => (int[])s.Clone()).ToList();
            m_bounds = src.m_bounds;
            indexFormat = src.indexFormat;
        }

        internal override Object CloneAsset()
        {
            var copy = new Mesh { isReadable = isReadable, hideFlags = hideFlags };
            copy.CopyFrom(this);
            return copy;
        }

        // ---- primitives, for GameObject.CreatePrimitive: Unity's sizes, coarser tessellation ----

        internal static Mesh Primitive(PrimitiveType type)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 n in new[] { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left })
                    {
                        Vector3 up = Mathf.Abs(n.y) > 0.5f ? new Vector3(0f, 0f, n.y) : Vector3.up;
                        Quad(verts, norms, uvs, tris, n * 0.5f, Vector3.Cross(n, up) * 0.5f, up * 0.5f);
                    }
                    break;
                case PrimitiveType.Quad:
                    Quad(verts, norms, uvs, tris, Vector3.zero, Vector3.right * 0.5f, Vector3.up * 0.5f);
                    break;
                case PrimitiveType.Plane:
                    Quad(verts, norms, uvs, tris, Vector3.zero, Vector3.right * 5f, Vector3.forward * 5f);
                    break;
                case PrimitiveType.Sphere:
                    Lathe(verts, uvs, tris, Arc(-90f, 90f, 8, 0.5f, 0f));
                    break;
                case PrimitiveType.Capsule:
                    Lathe(verts, uvs, tris, Arc(-90f, 0f, 4, 0.5f, -0.5f).Concat(Arc(0f, 90f, 4, 0.5f, 0.5f)).ToArray());
                    break;
                default:
                    // A cylinder: the rim rings are doubled so the caps and the side keep their own normals.
                    Lathe(verts, uvs, tris, new[]
                    {
                        new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, -1f),
                        new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f)
                    });
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms.Count == verts.Count ? norms : FaceNormals(verts, tris));
            mesh.SetUVs(0, uvs);
            // No tangents are set on these primitives, whereas Unity's built-in primitive meshes
            // come with tangents.
            mesh.triangles = tris.ToArray();
            return mesh;
        }

        // A quad seen from its front with `right` to the right and `up` up, wound clockwise like Unity's.
        private static void Quad(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris, Vector3 center, Vector3 right, Vector3 up)
        {
            int b = verts.Count;
            Vector3 n = Vector3.Cross(up, right).normalized;
            foreach (Vector2 c in new[] { new Vector2(-1f, -1f), new Vector2(-1f, 1f), new Vector2(1f, 1f), new Vector2(1f, -1f) })
            {
                verts.Add(center + right * c.x + up * c.y);
                norms.Add(n);
                uvs.Add(new Vector2((c.x + 1f) * 0.5f, (c.y + 1f) * 0.5f));
            }
            tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
        }

        // Profile points (radius, height) from a quarter or half circle.
        private static Vector2[] Arc(float from, float to, int steps, float radius, float lift)
        {
            var points = new Vector2[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                float a = Mathf.Lerp(from, to, (float)i / steps) * Mathf.Deg2Rad;
                points[i] = new Vector2(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius + lift);
            }
            return points;
        }

        // A surface of revolution about the y axis through the given (radius, height) profile, bottom up.
        private static void Lathe(List<Vector3> verts, List<Vector2> uvs, List<int> tris, Vector2[] profile)
        {
            const int Sides = 12;
            for (int i = 0; i < profile.Length; i++)
                for (int j = 0; j <= Sides; j++)
                {
                    float a = j * Mathf.PI * 2f / Sides;
                    verts.Add(new Vector3(Mathf.Cos(a) * profile[i].x, profile[i].y, Mathf.Sin(a) * profile[i].x));
                    uvs.Add(new Vector2((float)j / Sides, (float)i / (profile.Length - 1)));
                }
            for (int i = 0; i + 1 < profile.Length; i++)
                for (int j = 0; j < Sides; j++)
                {
                    int a = i * (Sides + 1) + j, b = a + 1, c = a + Sides + 2, d = a + Sides + 1;
                    tris.AddRange(new[] { a, d, c, a, c, b });
                }
        }

        // Each vertex's normal as the sum of its triangles' normals (clockwise winding faces out).
        private static List<Vector3> FaceNormals(List<Vector3> verts, List<int> tris)
        {
            var sum = new Vector3[verts.Count];
            for (int t = 0; t < tris.Count; t += 3)
            {
                Vector3 n = Vector3.Cross(verts[tris[t + 1]] - verts[tris[t]], verts[tris[t + 2]] - verts[tris[t]]);
                for (int k = 0; k < 3; k++) sum[tris[t + k]] += n;
            }
            return sum.Select(n => n.normalized).ToList();
        }
    }
}
