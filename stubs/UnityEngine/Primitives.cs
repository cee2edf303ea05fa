// Stand-in for Unity's built-in primitives: PrimitiveType and GameObject.CreatePrimitive, which
// builds a GameObject with a MeshFilter holding a real primitive mesh (sphere, capsule, cylinder,
// cube, plane, quad, in Unity's sizes), a MeshRenderer with the default material, and the
// matching collider. The meshes are made once and shared, like Unity's built-in meshes.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5,
    }

    public partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMeshes.Get(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = PrimitiveMeshes.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = PrimitiveMeshes.Get(type);
                    break;
            }
            return go;
        }
    }

    internal static class PrimitiveMeshes
    {
        private static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material s_Default;

        /// <summary>Unity's "Default-Material" (Standard shader), shared by all primitives.</summary>
        internal static Material DefaultMaterial
        {
            get
            {
                if (s_Default == null) s_Default = new Material(Shader.Find("Standard")) { name = "Default-Material" };
                return s_Default;
            }
        }

        internal static Mesh Get(PrimitiveType type)
        {
            if (s_Meshes.TryGetValue(type, out Mesh m) && m != null) return m;
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Sphere: b.Sphere(0.5f, 0f, 24, 16); break;
                case PrimitiveType.Capsule: b.Sphere(0.5f, 0.5f, 24, 16); break;
                case PrimitiveType.Cylinder: b.Cylinder(0.5f, 1f, 24); break;
                case PrimitiveType.Cube: b.Cube(); break;
                case PrimitiveType.Plane: b.Grid(10f, 10); break;
                default: b.Quad(); break;
            }
            m = b.ToMesh(type == PrimitiveType.Cube ? "Cube" : type.ToString());
            s_Meshes[type] = m;
            return m;
        }

        private sealed class Builder
        {
            private readonly List<Vector3> m_V = new List<Vector3>();
            private readonly List<Vector3> m_N = new List<Vector3>();
            private readonly List<Vector2> m_UV = new List<Vector2>();
            private readonly List<int> m_T = new List<int>();

            private int Add(Vector3 v, Vector3 n, Vector2 uv)
            {
                m_V.Add(v);
                m_N.Add(n);
                m_UV.Add(uv);
                return m_V.Count - 1;
            }

            // Orders the corners so the triangle's front face (Unity: clockwise seen from the
            // front) points along outward.
            private void Tri(int a, int b, int c, Vector3 outward)
            {
                Vector3 n = Vector3.Cross(m_V[b] - m_V[a], m_V[c] - m_V[a]);
                if (n.sqrMagnitude < 1e-14f) return;   // degenerate (pole)
                if (Vector3.Dot(n, outward) < 0f) { int t = b; b = c; c = t; }
                m_T.Add(a);
                m_T.Add(b);
                m_T.Add(c);
            }

            private void Quad4(int a, int b, int c, int d, Vector3 outward)
            {
                Tri(a, b, c, outward);
                Tri(a, c, d, outward);
            }

            /// <summary>A UV sphere of radius r; with halfLength > 0 the hemispheres are pulled apart into a capsule along Y.</summary>
            public void Sphere(float r, float halfLength, int lon, int lat)
            {
                var rings = new List<(float theta, float offset)>();
                for (int i = 0; i <= lat; i++)
                {
                    float theta = Mathf.PI * i / lat;
                    if (halfLength > 0f && i == lat / 2)
                    {
                        rings.Add((theta, halfLength));
                        rings.Add((theta, -halfLength));
                    }
                    else
                    {
                        rings.Add((theta, i < lat / 2 ? halfLength : -halfLength));
                    }
                }
                float totalH = 2f * (r + halfLength);
                int cols = lon + 1;
                foreach (var (theta, offset) in rings)
                {
                    for (int j = 0; j <= lon; j++)
                    {
                        float phi = 2f * Mathf.PI * j / lon;
                        Vector3 n = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));
                        Vector3 v = n * r + new Vector3(0f, offset, 0f);
                        Add(v, n, new Vector2((float)j / lon, (v.y + totalH * 0.5f) / totalH));
                    }
                }
                for (int i = 0; i + 1 < rings.Count; i++)
                {
                    for (int j = 0; j < lon; j++)
                    {
                        int a = i * cols + j, b = a + 1, c = a + cols + 1, d = a + cols;
                        Vector3 mid = (m_V[a] + m_V[b] + m_V[c] + m_V[d]) * 0.25f;
                        Vector3 axis = new Vector3(0f, Mathf.Clamp(mid.y, -halfLength, halfLength), 0f);
                        Quad4(a, b, c, d, mid - axis);
                    }
                }
            }

            public void Cylinder(float r, float halfHeight, int lon)
            {
                for (int j = 0; j <= lon; j++)
                {
                    float phi = 2f * Mathf.PI * j / lon;
                    Vector3 n = new Vector3(Mathf.Cos(phi), 0f, Mathf.Sin(phi));
                    Add(n * r + Vector3.up * halfHeight, n, new Vector2((float)j / lon, 1f));
                    Add(n * r - Vector3.up * halfHeight, n, new Vector2((float)j / lon, 0f));
                }
                for (int j = 0; j < lon; j++)
                {
                    int a = 2 * j, b = a + 1, c = a + 3, d = a + 2;
                    Vector3 mid = (m_V[a] + m_V[c]) * 0.5f;
                    Quad4(a, b, c, d, new Vector3(mid.x, 0f, mid.z));
                }
                foreach (float side in new[] { 1f, -1f })
                {
                    Vector3 n = Vector3.up * side;
                    int center = Add(n * halfHeight, n, new Vector2(0.5f, 0.5f));
                    int first = m_V.Count;
                    for (int j = 0; j <= lon; j++)
                    {
                        float phi = 2f * Mathf.PI * j / lon;
                        Add(new Vector3(Mathf.Cos(phi) * r, side * halfHeight, Mathf.Sin(phi) * r), n,
                            new Vector2(0.5f + Mathf.Cos(phi) * 0.5f, 0.5f + Mathf.Sin(phi) * 0.5f));
                    }
                    for (int j = 0; j < lon; j++) Tri(center, first + j, first + j + 1, n);
                }
            }

            public void Cube()
            {
                Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                foreach (Vector3 n in axes)
                {
                    // Two unit vectors spanning the face.
                    Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                    Vector3 w = Vector3.Cross(n, u);
                    Vector3 c = n * 0.5f;
                    int a = Add(c - u * 0.5f - w * 0.5f, n, new Vector2(0f, 0f));
                    int b = Add(c + u * 0.5f - w * 0.5f, n, new Vector2(1f, 0f));
                    int d = Add(c + u * 0.5f + w * 0.5f, n, new Vector2(1f, 1f));
                    int e = Add(c - u * 0.5f + w * 0.5f, n, new Vector2(0f, 1f));
                    Quad4(a, b, d, e, n);
                }
            }

            /// <summary>A size x size grid in the XZ plane facing up (Unity's Plane: 10 x 10, 11 x 11 vertices).</summary>
            public void Grid(float size, int cells)
            {
                for (int i = 0; i <= cells; i++)
                for (int j = 0; j <= cells; j++)
                {
                    float x = (j / (float)cells - 0.5f) * size, z = (i / (float)cells - 0.5f) * size;
                    Add(new Vector3(x, 0f, z), Vector3.up, new Vector2(j / (float)cells, i / (float)cells));
                }
                int cols = cells + 1;
                for (int i = 0; i < cells; i++)
                for (int j = 0; j < cells; j++)
                {
                    int a = i * cols + j;
                    Quad4(a, a + 1, a + cols + 1, a + cols, Vector3.up);
                }
            }

            /// <summary>A 1 x 1 square in the XY plane facing -Z (Unity's Quad).</summary>
            public void Quad()
            {
                Vector3 n = Vector3.back;
                int a = Add(new Vector3(-0.5f, -0.5f, 0f), n, new Vector2(0f, 0f));
                int b = Add(new Vector3(0.5f, -0.5f, 0f), n, new Vector2(1f, 0f));
                int c = Add(new Vector3(0.5f, 0.5f, 0f), n, new Vector2(1f, 1f));
                int d = Add(new Vector3(-0.5f, 0.5f, 0f), n, new Vector2(0f, 1f));
                Quad4(a, b, c, d, n);
            }

            /// <summary>
            /// Only positions, normals, one UV set and a single submesh are set; Unity's built-in
            /// primitive meshes also carry tangents, so anything reading tangents here gets none.
            /// </summary>
            public Mesh ToMesh(string meshName)
            {
                var mesh = new Mesh { name = meshName };
                mesh.SetVertices(m_V);
                mesh.SetNormals(m_N);
                mesh.SetUVs(0, m_UV);
                mesh.SetTriangles(m_T, 0);
                return mesh;
            }
        }
    }
}
