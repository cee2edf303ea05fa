// Stand-in for Unity's Mesh and MeshFilter: the mesh keeps its vertex arrays and sub-mesh index
// lists; RecalculateNormals (area-weighted face normals per vertex index) and RecalculateBounds
// compute from the data. Array getters hand out copies, as Unity's do. MeshFilter.mesh gives the
// filter its own copy of the shared mesh once; sharedMesh is the shared one.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Color[] m_Colors = new Color[0];
        private readonly Vector2[][] m_UVs = { new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0] };
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        private Bounds m_Bounds;
        private bool m_Dynamic;

        public Mesh()
        {
        }

        internal Vector3[] VerticesNoCopy => m_Vertices;

        internal int[] TrianglesNoCopy
        {
            get
            {
                if (m_SubMeshes.Count == 1) return m_SubMeshes[0];
                var all = new List<int>();
                foreach (int[] s in m_SubMeshes) all.AddRange(s);
                return all.ToArray();
            }
        }

        public int vertexCount => m_Vertices.Length;

        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
                if (m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        public Bounds bounds
        {
            get { return m_Bounds; }
            set { m_Bounds = value; }
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set { m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_Normals.Clone(); }
            set { m_Normals = CheckedCopy(value, "normals"); }
        }

        public Color32[] colors32
        {
            get
            {
                var result = new Color32[m_Colors.Length];
                for (int i = 0; i < result.Length; i++) result[i] = m_Colors[i];
                return result;
            }
            set
            {
                if (value == null || value.Length == 0)
                {
                    m_Colors = new Color[0];
                    return;
                }
                CheckLength(value.Length, "colors32");
                m_Colors = new Color[value.Length];
                for (int i = 0; i < value.Length; i++) m_Colors[i] = value[i];
            }
        }

        /// <summary>All sub-meshes' triangles; setting it makes one sub-mesh and recalculates bounds.</summary>
        public int[] triangles
        {
            get { return (int[])TrianglesNoCopy.Clone(); }
            set
            {
                m_SubMeshes = new List<int[]> { CheckIndices(value) };
                RecalculateBounds();
            }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            m_Vertices = inVertices != null ? inVertices.ToArray() : new Vector3[0];
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            normals = inNormals?.ToArray();
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            SetUVArray(channel, uvs?.ToArray());
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0) throw new ArgumentOutOfRangeException(nameof(submesh));
            // Unity does not grow the sub-mesh list here: it logs an error for a submesh at or
            // past subMeshCount and sets nothing. This stub first raises subMeshCount to submesh +
            // 1, so SetTriangles(t, 2) on a one-sub-mesh mesh leaves three sub-meshes, with an
            // empty one at index 1.
            if (submesh >= m_SubMeshes.Count) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = CheckIndices(triangles);
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            SetTriangles(triangles?.ToArray(), submesh, calculateBounds);
        }

        public void MarkDynamic()
        {
            // Only the flag is stored, and Copy carries it over. In Unity MarkDynamic is a hint
            // for how the mesh buffers are kept; here no other member reads it.
            m_Dynamic = true;
        }

        /// <summary>Box around every vertex (in the mesh's own space).</summary>
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = default;
                return;
            }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// Each vertex gets the normalised sum of the (area-weighted) normals of the triangles that
        /// use its index; vertices that only share a position stay separate, as in Unity.
        /// </summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_Vertices.Length];
            foreach (int[] tris in m_SubMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 n = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    sums[a] += n;
                    sums[b] += n;
                    sums[c] += n;
                }
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            m_Normals = sums;
        }

        /// <summary>A full copy (arrays, sub-meshes, bounds) with the given name.</summary>
        internal Mesh Copy(string newName)
        {
            var m = new Mesh { name = newName };
            m.m_Vertices = (Vector3[])m_Vertices.Clone();
            m.m_Normals = (Vector3[])m_Normals.Clone();
            m.m_Tangents = (Vector4[])m_Tangents.Clone();
            m.m_Colors = (Color[])m_Colors.Clone();
            for (int i = 0; i < m_UVs.Length; i++) m.m_UVs[i] = (Vector2[])m_UVs[i].Clone();
            m.m_SubMeshes = new List<int[]>();
            foreach (int[] s in m_SubMeshes) m.m_SubMeshes.Add((int[])s.Clone());
            m.m_Bounds = m_Bounds;
            m.m_Dynamic = m_Dynamic;
            return m;
        }

        private void SetUVArray(int channel, Vector2[] value)
        {
            if (channel < 0 || channel >= m_UVs.Length) throw new ArgumentOutOfRangeException(nameof(channel));
            m_UVs[channel] = CheckedCopy(value, "uv");
        }

        private T[] CheckedCopy<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0) return new T[0];
            CheckLength(value.Length, what);
            return (T[])value.Clone();
        }

        private void CheckLength(int length, string what)
        {
            // A length that differs from vertexCount throws ArgumentException here, whereas Unity
            // logs an error and leaves the array as it was.
            if (length != m_Vertices.Length)
                throw new ArgumentException("Mesh." + what + " is " + length + " long but the mesh has "
                    + m_Vertices.Length + " vertices.");
        }

        private int[] CheckIndices(int[] tris)
        {
            if (tris == null) return new int[0];
            // Unity logs an error instead of throwing for an index count that is not a multiple of
            // 3 or an out-of-range index. Here both throw ArgumentException, so the triangles
            // setter or SetTriangles fails before any sub-mesh changes.
            if (tris.Length % 3 != 0) throw new ArgumentException("Triangle index count must be a multiple of 3.");
            foreach (int i in tris)
            {
                if (i < 0 || i >= m_Vertices.Length)
                    throw new ArgumentException("Triangle index " + i + " is out of bounds (" + m_Vertices.Length + " vertices).");
            }
            return (int[])tris.Clone();
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;
        private bool m_OwnsInstance;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set
            {
                m_Mesh = value;
                m_OwnsInstance = false;
            }
        }

        /// <summary>This filter's own mesh: the shared one is copied on first access.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_OwnsInstance && m_Mesh != null) return m_Mesh;
                m_Mesh = m_Mesh != null ? m_Mesh.Copy(m_Mesh.name + " Instance") : new Mesh();
                m_OwnsInstance = true;
                return m_Mesh;
            }
            set
            {
                m_Mesh = value;
                m_OwnsInstance = value != null;
            }
        }
    }
}
