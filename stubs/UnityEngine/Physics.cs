// Stand-in for Unity's physics queries: LayerMask (the game's layer table), RaycastHit,
// QueryTriggerInteraction and the Physics class (Raycast, RaycastAll, RaycastNonAlloc, Linecast,
// OverlapSphereNonAlloc, IgnoreCollision). Queries test every live, enabled collider on an
// active object (found with Object.FindObjectsOfType<Collider>()) with real ray/shape maths.
// No simulation: nothing moves or collides by itself.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public struct LayerMask
    {
        // The game's layer names by index; unnamed slots are empty.
        private static readonly string[] s_Names = BuildNames();

        private static string[] BuildNames()
        {
            var names = new string[32];
            for (int i = 0; i < names.Length; i++) names[i] = "";
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            names[9] = "character";
            names[10] = "piece";
            names[11] = "terrain";
            names[12] = "item";
            names[13] = "ghost";
            names[14] = "character_trigger";
            names[15] = "static_solid";
            names[16] = "piece_nonsolid";
            names[17] = "character_net";
            names[18] = "character_ghost";
            names[19] = "hitbox";
            names[20] = "skybox";
            names[21] = "Default_small";
            names[22] = "WaterVolume";
            names[23] = "weapon";
            names[24] = "blocker";
            names[25] = "pathblocker";
            names[26] = "viewblock";
            names[27] = "character_noenv";
            names[28] = "vehicle";
            return names;
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            for (int i = 0; i < s_Names.Length; i++)
            {
                if (s_Names[i] == layerName) return i;
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }

    /// <summary>
    /// Unlike Unity's RaycastHit, this one has no public distance, transform, rigidbody or triangle
    /// data, and collider is read-only; the hit distance is kept only in the internal m_Distance
    /// field.
    /// </summary>
    public struct RaycastHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point
        {
            get { return m_Point; }
            set { m_Point = value; }
        }

        public Vector3 normal
        {
            get { return m_Normal; }
            set { m_Normal = value; }
        }

        public Collider collider
        {
            get { return m_Collider; }
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        /// <summary>Whether queries with UseGlobal hit triggers (Unity's default: true).</summary>
        public static bool queriesHitTriggers { get; set; } = true;

        // Pairs of colliders whose collisions are switched off, keyed by instance id.
        private static readonly HashSet<(int, int)> s_Ignored = new HashSet<(int, int)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null)
                throw new ArgumentNullException(collider1 == null ? nameof(collider1) : nameof(collider2));
            var key = PairKey(collider1, collider2);
            if (ignore) s_Ignored.Add(key);
            else s_Ignored.Remove(key);
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            if (collider1 == null || collider2 == null) return false;
            return s_Ignored.Contains(PairKey(collider1, collider2));
        }

        private static (int, int) PairKey(Collider a, Collider b)
        {
            int ia = a.GetInstanceID(), ib = b.GetInstanceID();
            return ia < ib ? (ia, ib) : (ib, ia);
        }

        // ---- raycasts ----

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in CastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!found || hit.m_Distance < hitInfo.m_Distance)
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The hits come back sorted nearest first because CastAll sorts them, while Unity's
            // RaycastAll gives them in no set order.
            List<RaycastHit> hits = CastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            return hits.ToArray();
        }

        /// <summary>Fills results with the nearest hits (sorted by distance) and returns how many.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null) throw new ArgumentNullException(nameof(results));
            List<RaycastHit> hits = CastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            // When there are more hits than slots, only the nearest fit, since the list is already
            // sorted; Unity's RaycastNonAlloc promises no order, so its kept hits may differ.
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // ---- overlaps ----

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null) throw new ArgumentNullException(nameof(results));
            List<Collider> found = OverlapAll(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        // ---- shared query core ----

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction qti)
        {
            bool hitTriggers = qti == QueryTriggerInteraction.Collide
                || qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !hitTriggers) continue;
                yield return c;
            }
        }

        private static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction qti)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f || maxDistance < 0f || float.IsNaN(maxDistance)) return hits;
            Vector3 dir = direction / len;
            foreach (Collider c in Candidates(layerMask, qti))
            {
                if (c.CastRay(origin, dir, maxDistance, out float dist, out Vector3 normal) && dist <= maxDistance)
                {
                    hits.Add(new RaycastHit
                    {
                        m_Point = origin + dir * dist,
                        m_Normal = normal,
                        m_Distance = dist,
                        m_Collider = c,
                    });
                }
            }
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }

        private static List<Collider> OverlapAll(Vector3 position, float radius, int layerMask, QueryTriggerInteraction qti)
        {
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, qti))
            {
                if (c.OverlapsSphere(position, radius)) found.Add(c);
            }
            return found;
        }
    }
}
