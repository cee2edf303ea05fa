// Stand-in for the game's terrain and biomes: ZoneSystem (ground height: a settable flat base height
// out to the world's edge; water level 30), WorldGenerator (the biome at a position: a settable
// biome everywhere) and Heightmap (the terrain component and the Biome flags).
using System;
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
}

public class ZoneSystem : MonoBehaviour
{
    private static ZoneSystem s_instance;
    public static ZoneSystem instance => s_instance;

    public float m_waterLevel = 30f;
    // the flat ground's height
    public float m_baseHeight = 34f;
    // no ground beyond this distance from the world's centre
    public float m_worldRadius = 10500f;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public bool IsInsideWorld(Vector3 p) => p.x * p.x + p.z * p.z <= m_worldRadius * m_worldRadius;

    public float GetGroundHeight(Vector3 p) => m_baseHeight;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        if (!IsInsideWorld(p))
        {
            height = 0f;
            return false;
        }
        height = m_baseHeight;
        return true;
    }
}

public class WorldGenerator
{
    private static WorldGenerator s_instance;
    public static WorldGenerator instance => s_instance;

    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    public WorldGenerator()
    {
        s_instance = this;
    }

    public void SetBiome(Heightmap.Biome biome) => m_biome = biome;

    public Heightmap.Biome GetBiome(Vector3 point) => m_biome;
}
