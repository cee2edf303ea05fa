// Stand-in for Unity's colliders (Collider, SphereCollider, CapsuleCollider, BoxCollider,
// MeshCollider, TerrainCollider), Rigidbody (stored values only), Joint and Cloth (markers). Each collider
// knows its world shape from its transform (position, rotation, lossy scale) and answers the ray
// and sphere tests that Physics runs; the terrain is a height field given by HeightAt(x, z).
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public bool isTrigger
        {
            get { return m_IsTrigger; }
            set { m_IsTrigger = value; }
        }

        /// <summary>World-space axis-aligned box around the collider's shape.</summary>
        public Bounds bounds
        {
            get { return ComputeBounds(); }
        }

        /// <summary>The point on the collider nearest to position (position itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            return Closest(position);
        }

        // ---- shape tests that Physics uses (dir is unit length) ----

        internal virtual bool CastRay(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }

        internal virtual bool OverlapsSphere(Vector3 center, float radius)
        {
            return (Closest(center) - center).sqrMagnitude <= radius * radius;
        }

        internal virtual Vector3 Closest(Vector3 position)
        {
            return transform.position;
        }

        internal virtual Bounds ComputeBounds()
        {
            return new Bounds(transform.position, Vector3.zero);
        }

        // ---- helpers shared by the shapes ----

        internal static float MaxAbs(Vector3 v)
        {
            return Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
        }

        internal static Bounds FromMinMax(Vector3 min, Vector3 max)
        {
            return new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>First entry of a ray into a sphere; false when the origin is inside or it misses.</summary>
        internal static bool RaySphere(Vector3 origin, Vector3 dir, Vector3 center, float radius, out float t)
        {
            t = 0f;
            Vector3 oc = origin - center;
            float b = Vector3.Dot(oc, dir);
            float c = Vector3.Dot(oc, oc) - radius * radius;
            if (c <= 0f) return false;          // starts inside: Unity's convex shapes are not hit
            float disc = b * b - c;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < 1e-12f) return a;
            float k = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * k;
        }

        /// <summary>World direction of a local normal under the transform's rotation and scale.</summary>
        internal Vector3 WorldNormal(Vector3 localNormal)
        {
            Vector3 s = transform.lossyScale;
            Vector3 n = new Vector3(localNormal.x * Inv(s.x), localNormal.y * Inv(s.y), localNormal.z * Inv(s.z));
            return (transform.rotation * n).normalized;
        }

        private static float Inv(float v)
        {
            return Mathf.Abs(v) < 1e-12f ? 1e12f : 1f / v;
        }

        /// <summary>Ray in this transform's local space; the ray parameter stays the world distance.</summary>
        internal void LocalRay(Vector3 origin, Vector3 dir, out Vector3 localOrigin, out Vector3 localDir)
        {
            localOrigin = transform.InverseTransformPoint(origin);
            localDir = transform.InverseTransformPoint(origin + dir) - localOrigin;
        }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; }
        }

        public float radius
        {
            get { return m_Radius; }
            set { m_Radius = value; }
        }

        internal Vector3 WorldCenter => transform.TransformPoint(m_Center);
        internal float WorldRadius => Mathf.Abs(m_Radius) * MaxAbs(transform.lossyScale);

        internal override bool CastRay(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            Vector3 c = WorldCenter;
            normal = Vector3.zero;
            if (!RaySphere(origin, dir, c, WorldRadius, out distance)) return false;
            normal = (origin + dir * distance - c).normalized;
            return true;
        }

        internal override Vector3 Closest(Vector3 position)
        {
            Vector3 c = WorldCenter;
            float r = WorldRadius;
            Vector3 d = position - c;
            return d.sqrMagnitude <= r * r ? position : c + d.normalized * r;
        }

        internal override Bounds ComputeBounds()
        {
            float r = WorldRadius;
            return new Bounds(WorldCenter, new Vector3(2f * r, 2f * r, 2f * r));
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_Height = 2f;

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; }
        }

        public float radius
        {
            get { return m_Radius; }
            set { m_Radius = value; }
        }

        public float height
        {
            get { return m_Height; }
            set { m_Height = value; }
        }

        /// <summary>World end points of the capsule's core segment (along its local up) and its world radius.</summary>
        internal void WorldSegment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            r = Mathf.Abs(m_Radius) * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            float half = Mathf.Max(0f, Mathf.Abs(m_Height) * Mathf.Abs(s.y) * 0.5f - r);
            Vector3 c = transform.TransformPoint(m_Center);
            // The core segment always runs along the local Y axis here, and the radius scales by
            // the larger of the X and Z scales. Unity's CapsuleCollider also has a direction
            // property that can lay the capsule along X or Z, which this stub does not have.
            Vector3 worldAxis = transform.rotation * Vector3.up;
            a = c - worldAxis * half;
            b = c + worldAxis * half;
        }

        internal override bool CastRay(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            WorldSegment(out Vector3 a, out Vector3 b, out float r);
            distance = 0f;
            normal = Vector3.zero;
            if ((ClosestOnSegment(origin, a, b) - origin).sqrMagnitude <= r * r) return false; // starts inside

            // The capsule is the union of a cylinder and two end spheres; with the origin outside
            // all three, the first entry into the union is the nearest entry into any of them.
            float best = float.PositiveInfinity;
            if (RaySphere(origin, dir, a, r, out float t)) best = Mathf.Min(best, t);
            if (RaySphere(origin, dir, b, r, out t)) best = Mathf.Min(best, t);

            Vector3 ba = b - a;
            float baba = Vector3.Dot(ba, ba);
            if (baba > 1e-12f)
            {
                Vector3 oa = origin - a;
                float bard = Vector3.Dot(ba, dir);
                float baoa = Vector3.Dot(ba, oa);
                float rdoa = Vector3.Dot(dir, oa);
                float oaoa = Vector3.Dot(oa, oa);
                float qa = baba - bard * bard;
                float qb = baba * rdoa - baoa * bard;
                float qc = baba * oaoa - baoa * baoa - r * r * baba;
                float h = qb * qb - qa * qc;
                if (qa > 1e-12f && h >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(h)) / qa;
                    float y = baoa + tc * bard;
                    if (tc >= 0f && y > 0f && y < baba) best = Mathf.Min(best, tc);
                }
            }

            if (float.IsPositiveInfinity(best)) return false;
            distance = best;
            Vector3 p = origin + dir * best;
            normal = (p - ClosestOnSegment(p, a, b)).normalized;
            return true;
        }

        internal override Vector3 Closest(Vector3 position)
        {
            WorldSegment(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = ClosestOnSegment(position, a, b);
            Vector3 d = position - q;
            return d.sqrMagnitude <= r * r ? position : q + d.normalized * r;
        }

        internal override Bounds ComputeBounds()
        {
            WorldSegment(out Vector3 a, out Vector3 b, out float r);
            Vector3 e = new Vector3(r, r, r);
            return FromMinMax(Vector3.Min(a, b) - e, Vector3.Max(a, b) + e);
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; }
        }

        public Vector3 size
        {
            get { return m_Size; }
            set { m_Size = value; }
        }

        internal override bool CastRay(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            LocalRay(origin, dir, out Vector3 o, out Vector3 d);
            o -= m_Center;
            Vector3 half = new Vector3(Mathf.Abs(m_Size.x), Mathf.Abs(m_Size.y), Mathf.Abs(m_Size.z)) * 0.5f;
            distance = 0f;
            normal = Vector3.zero;
            if (!RayBox(o, d, -half, half, out float tEnter, out int axis, out float sign)) return false;
            distance = tEnter;
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            normal = WorldNormal(n);
            return true;
        }

        /// <summary>Slab test; false when the origin is inside or the box is missed or behind.</summary>
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float tEnter, out int axis, out float sign)
        {
            tEnter = float.NegativeInfinity;
            float tExit = float.PositiveInfinity;
            axis = 0;
            sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i];
                float t2 = (max[i] - o[i]) / d[i];
                float s = -1f;                       // entering through the min face
                if (t1 > t2)
                {
                    float tmp = t1; t1 = t2; t2 = tmp;
                    s = 1f;                          // entering through the max face
                }
                if (t1 > tEnter)
                {
                    tEnter = t1;
                    axis = i;
                    sign = s;
                }
                tExit = Mathf.Min(tExit, t2);
                if (tEnter > tExit) return false;
            }
            return tEnter >= 0f && tExit >= tEnter && !float.IsNegativeInfinity(tEnter);
        }

        internal override Vector3 Closest(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position) - m_Center;
            Vector3 half = new Vector3(Mathf.Abs(m_Size.x), Mathf.Abs(m_Size.y), Mathf.Abs(m_Size.z)) * 0.5f;
            bool inside = Mathf.Abs(p.x) <= half.x && Mathf.Abs(p.y) <= half.y && Mathf.Abs(p.z) <= half.z;
            if (inside) return position;
            Vector3 q = new Vector3(Mathf.Clamp(p.x, -half.x, half.x), Mathf.Clamp(p.y, -half.y, half.y),
                Mathf.Clamp(p.z, -half.z, half.z));
            return transform.TransformPoint(q + m_Center);
        }

        internal override Bounds ComputeBounds()
        {
            return TransformedBox(transform, m_Center, m_Size * 0.5f);
        }

        internal static Bounds TransformedBox(Transform t, Vector3 center, Vector3 half)
        {
            Vector3 min = Vector3.one * float.PositiveInfinity, max = Vector3.one * float.NegativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = center + new Vector3((i & 1) == 0 ? -half.x : half.x,
                    (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                Vector3 w = t.TransformPoint(corner);
                min = Vector3.Min(min, w);
                max = Vector3.Max(max, w);
            }
            return FromMinMax(min, max);
        }
    }

    public class MeshCollider : Collider
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set { m_Mesh = value; }
        }

        internal override bool CastRay(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            if (m_Mesh == null) return false;
            LocalRay(origin, dir, out Vector3 o, out Vector3 d);
            Vector3[] v = m_Mesh.VerticesNoCopy;
            int[] tri = m_Mesh.TrianglesNoCopy;
            float best = float.PositiveInfinity;
            Vector3 bestN = Vector3.zero;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], b = v[tri[i + 1]], c = v[tri[i + 2]];
                Vector3 e1 = b - a, e2 = c - a;
                Vector3 n = Vector3.Cross(e1, e2);
                if (Vector3.Dot(n, d) >= 0f) continue;   // back faces are not hit
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-12f) continue;
                float inv = 1f / det;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(d, q) * inv;
                if (w < 0f || u + w > 1f) continue;
                float t = Vector3.Dot(e2, q) * inv;
                if (t >= 0f && t < best)
                {
                    best = t;
                    bestN = n;
                }
            }
            if (float.IsPositiveInfinity(best)) return false;
            distance = best;
            normal = WorldNormal(bestN.normalized);
            return true;
        }

        /// <summary>
        /// Unity finds the nearest point on a convex mesh's hull. This stub instead clamps the
        /// point into the mesh's local bounding box, so the answer can lie off the mesh surface,
        /// and any point inside that box is returned unchanged.
        /// </summary>
        internal override Vector3 Closest(Vector3 position)
        {
            if (m_Mesh == null) return transform.position;
            Bounds b = m_Mesh.bounds;
            Vector3 p = transform.InverseTransformPoint(position);
            Vector3 q = new Vector3(Mathf.Clamp(p.x, b.min.x, b.max.x), Mathf.Clamp(p.y, b.min.y, b.max.y),
                Mathf.Clamp(p.z, b.min.z, b.max.z));
            return q == p ? position : transform.TransformPoint(q);
        }

        internal override Bounds ComputeBounds()
        {
            if (m_Mesh == null) return new Bounds(transform.position, Vector3.zero);
            Bounds b = m_Mesh.bounds;
            return BoxCollider.TransformedBox(transform, b.center, b.extents);
        }
    }

    /// <summary>
    /// The terrain as a height field: HeightAt(x, z) gives the ground height in world space (the
    /// game world sets it from ZoneSystem's ground height; NaN means no ground there). Rays hit it
    /// from above only; they march down to the surface and bisect the crossing.
    /// </summary>
    public class TerrainCollider : Collider
    {
        public Func<float, float, float> HeightAt;

        /// <summary>Side of the square (around the transform) that bounds reports.</summary>
        [SerializeField] private float m_Size = 2000f;

        public float size
        {
            get { return m_Size; }
            set { m_Size = value; }
        }

        private float Height(float x, float z)
        {
            float h = HeightAt(x, z);
            return float.IsNaN(h) ? float.NegativeInfinity : h;
        }

        internal override bool CastRay(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            if (HeightAt == null) return false;
            // A ray of infinite length is marched for only 10000 units here, whereas Unity tests
            // such a ray over its whole length.
            float limit = float.IsInfinity(maxDistance) ? 10000f : maxDistance;
            float above = origin.y - Height(origin.x, origin.z);
            if (above < 0f) return false;                 // starting under the ground: one-sided
            float t = 0f, prevT = 0f;
            bool crossed = above == 0f && dir.y < 0f;     // on the surface, heading into it
            for (int i = 0; i < 100000 && !crossed && t < limit; i++)
            {
                prevT = t;
                // Step by half the height above the ground (at least 5 cm, at most 8 m): slopes up
                // to 45 degrees cannot be stepped through.
                float step = Mathf.Clamp(float.IsInfinity(above) ? 8f : above * 0.5f, 0.05f, 8f);
                t = Mathf.Min(t + step, limit);
                Vector3 p = origin + dir * t;
                above = p.y - Height(p.x, p.z);
                if (above < 0f || above == 0f && dir.y < 0f) crossed = true;
            }
            if (!crossed) return false;
            float lo = prevT, hi = t;
            for (int i = 0; i < 40 && t > 0f; i++)
            {
                float mid = (lo + hi) * 0.5f;
                Vector3 p = origin + dir * mid;
                if (p.y - Height(p.x, p.z) > 0f) lo = mid;
                else hi = mid;
            }
            distance = t > 0f ? hi : 0f;
            Vector3 hit = origin + dir * distance;
            normal = NormalAt(hit.x, hit.z);
            return true;
        }

        internal Vector3 NormalAt(float x, float z)
        {
            const float e = 0.1f;
            float dx = Height(x - e, z) - Height(x + e, z);
            float dz = Height(x, z - e) - Height(x, z + e);
            if (float.IsNaN(dx) || float.IsInfinity(dx)) dx = 0f;
            if (float.IsNaN(dz) || float.IsInfinity(dz)) dz = 0f;
            return new Vector3(dx, 2f * e, dz).normalized;
        }

        internal override bool OverlapsSphere(Vector3 center, float radius)
        {
            if (HeightAt == null) return false;
            // The ground is checked only under the centre and at 16 sample columns, so a narrow
            // rise between the samples is missed. Unity tests the sphere against the height field
            // exactly.
            if (Height(center.x, center.z) >= center.y - radius) return true;
            // The sphere's lowest point over a column at horizontal distance q is
            // centre.y - sqrt(r^2 - q^2); the ground reaching it there means an overlap.
            foreach (float k in new[] { 0.5f, 0.9f })
            {
                float q = radius * k;
                float bottom = center.y - Mathf.Sqrt(radius * radius - q * q);
                for (int i = 0; i < 8; i++)
                {
                    float ang = i * Mathf.PI / 4f;
                    if (Height(center.x + Mathf.Cos(ang) * q, center.z + Mathf.Sin(ang) * q) >= bottom) return true;
                }
            }
            return false;
        }

        internal override Vector3 Closest(Vector3 position)
        {
            if (HeightAt == null) return position;
            float h = Height(position.x, position.z);
            return position.y > h && !float.IsInfinity(h) ? new Vector3(position.x, h, position.z) : position;
        }

        internal override Bounds ComputeBounds()
        {
            Vector3 c = transform.position;
            if (HeightAt == null) return new Bounds(c, new Vector3(m_Size, 0f, m_Size));
            float lo = float.PositiveInfinity, hi = float.NegativeInfinity;
            // Heights are read only on a 9 by 9 grid, so a peak or dip between grid points can lie
            // outside the reported bounds. Unity's terrain bounds cover the terrain data's full
            // height range.
            for (int i = 0; i <= 8; i++)
            for (int j = 0; j <= 8; j++)
            {
                float h = Height(c.x + (i / 8f - 0.5f) * m_Size, c.z + (j / 8f - 0.5f) * m_Size);
                if (float.IsInfinity(h)) continue;
                lo = Mathf.Min(lo, h);
                hi = Mathf.Max(hi, h);
            }
            if (lo > hi) lo = hi = c.y;
            return FromMinMax(new Vector3(c.x - m_Size * 0.5f, lo, c.z - m_Size * 0.5f),
                new Vector3(c.x + m_Size * 0.5f, hi, c.z + m_Size * 0.5f));
        }
    }

    /// <summary>Values are stored and read back; nothing is simulated.</summary>
    public class Rigidbody : Component
    {
        [SerializeField] private bool m_UseGravity = true;
        [SerializeField] private bool m_IsKinematic;
        private Vector3 m_Velocity;

        public bool useGravity { get { return m_UseGravity; } set { m_UseGravity = value; } }
        public bool isKinematic { get { return m_IsKinematic; } set { m_IsKinematic = value; } }
        public Vector3 linearVelocity { get { return m_Velocity; } set { m_Velocity = value; } }

        public Vector3 position
        {
            get { return transform.position; }
            // Writing here moves the transform at once. In Unity, setting Rigidbody.position
            // reaches the transform only after the next physics step.
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }
    }

    /// <summary>Base of Unity's joints: present so it can be found and removed; not simulated.</summary>
    [RequireComponent(typeof(Rigidbody))]
    public class Joint : Component
    {
    }

    /// <summary>Cloth simulation component: present so it can be found and removed; not simulated.</summary>
    public class Cloth : Component
    {
    }
}
