// Stand-in for the game's terrain and biomes: ZoneSystem (ground height: a settable base height
// plus any hills or hollows added, out to the world's edge; water level 30), WorldGenerator (the
// biome at a position: a settable biome everywhere, with optional circular areas of another
// biome) and Heightmap (the terrain component and the Biome flags).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }

    public Biome GetBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;

    public float GetHeight(Vector3 point) => ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(point) : transform.position.y;
}

public class ZoneSystem : MonoBehaviour
{
    private struct Feature
    {
        public Vector3 Center;
        public float Radius;
        public float Height;
    }

    private static ZoneSystem s_instance;
    public static ZoneSystem instance => s_instance;

    public float m_waterLevel = 30f;
    public float m_zoneSize = 64f;
    // the flat ground's height
    public float m_baseHeight = 34f;
    // no ground beyond this distance from the world's centre
    public float m_worldRadius = 10500f;

    private readonly List<Feature> m_features = new List<Feature>();

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    // A round hill (positive height) or hollow (negative) with a smooth cosine profile.
    public void AddHill(Vector3 center, float radius, float height)
    {
        m_features.Add(new Feature { Center = center, Radius = Mathf.Max(0.01f, radius), Height = height });
    }

    public void ClearHills() => m_features.Clear();

    private float HeightAt(float x, float z)
    {
        float h = m_baseHeight;
        foreach (Feature f in m_features)
        {
            float dx = x - f.Center.x, dz = z - f.Center.z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            if (d >= f.Radius) continue;
            h += f.Height * 0.5f * (1f + Mathf.Cos(Mathf.PI * d / f.Radius));
        }
        return h;
    }

    public bool IsInsideWorld(Vector3 p) => p.x * p.x + p.z * p.z <= m_worldRadius * m_worldRadius;

    public float GetGroundHeight(Vector3 p) => HeightAt(p.x, p.z);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        if (!IsInsideWorld(p))
        {
            height = 0f;
            return false;
        }
        height = HeightAt(p.x, p.z);
        return true;
    }

    // The highest solid surface under a point: the ground, or any solid collider above it.
    public bool GetSolidHeight(Vector3 p, out float height, int layerMask = 0)
    {
        if (!GetGroundHeight(p, out height)) return false;
        if (layerMask == 0) layerMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        if (Physics.Raycast(new Vector3(p.x, p.y + 1000f, p.z), Vector3.down, out RaycastHit hit, 2000f, layerMask, QueryTriggerInteraction.Ignore))
            height = Mathf.Max(height, hit.point.y);
        return true;
    }

    public bool IsZoneLoaded(Vector3 point) => IsInsideWorld(point);

    public float GetWaterLevel() => m_waterLevel;
}

public class WorldGenerator
{
    private struct Area
    {
        public Vector3 Center;
        public float Radius;
        public Heightmap.Biome Biome;
    }

    private static WorldGenerator s_instance;
    public static WorldGenerator instance => s_instance;

    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    private readonly List<Area> m_areas = new List<Area>();

    public WorldGenerator()
    {
        s_instance = this;
    }

    internal static void ClearInstance() => s_instance = null;

    public void SetBiome(Heightmap.Biome biome) => m_biome = biome;

    // A round area of another biome; the last one added wins where areas overlap.
    public void AddBiomeArea(Vector3 center, float radius, Heightmap.Biome biome)
    {
        m_areas.Add(new Area { Center = center, Radius = radius, Biome = biome });
    }

    public void ClearBiomeAreas() => m_areas.Clear();

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float x, float z)
    {
        for (int i = m_areas.Count - 1; i >= 0; i--)
        {
            Area a = m_areas[i];
            float dx = x - a.Center.x, dz = z - a.Center.z;
            if (dx * dx + dz * dz <= a.Radius * a.Radius) return a.Biome;
        }
        return m_biome;
    }
}
