/*
 * Lays fading frost decals on the ground: patches and footprints are each placed by raycasting
 * down to the ground and spawning a flat quad with its own material, then recorded in a list.
 * Update fades every recorded decal over the configured trail lifetime, dims it with ambient
 * light, and removes expired or destroyed ones. EnsureAssets builds the shared quad and textures
 * on first placement, and the list is capped so the oldest decal goes first.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hufsa
{
    // Frost left on the ground behind the hunter: soft irregular patches, and footprints that
    // alternate left and right as it walks. Each decal fades out over the trail lifetime and
    // darkens with the ambient light.
    internal class FrostDecals : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it points to the most recently awakened instance.
        /// </summary>
        internal static FrostDecals Instance;
        private const int MaxDecals = 160;
        private readonly List<Decal> decals = new List<Decal>();
        private Mesh quad;
        private Texture2D[] patchTextures;
        private Texture2D footTexture;
        private int groundMask;
        private int layer;

        private void Awake()
        {
            Instance = this;
            groundMask = LayerMask.GetMask("terrain", "Default", "static_solid", "Default_small", "piece");
        }

        private void EnsureAssets()
        {
            // The quad doubles as the built-once flag; the textures are created in the same pass.
            if (quad)
            {
                return;
            }
            quad = new Mesh { name = "HufsaDecalQuad" };
            quad.SetVertices(new List<Vector3> { new Vector3(-0.5f, 0, -0.5f), new Vector3(0.5f, 0, -0.5f), new Vector3(-0.5f, 0, 0.5f), new Vector3(0.5f, 0, 0.5f) });
            quad.SetUVs(0, new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) });
            quad.SetTriangles(new[] { 0, 2, 1, 1, 2, 3 }, 0);
            quad.RecalculateNormals();
            quad.RecalculateBounds();
            // Builds one patch texture per listed value, and PlacePatch picks one at random.
            patchTextures = new[] { 11, 23, 37, 51, 67 }.Select(HufsaModel.FrostPatchTexture).ToArray();
            footTexture = HufsaModel.FootprintTexture();
        }

        public void PlacePatch(Vector3 at, float size, float yaw, float strength)
        {
            EnsureAssets();
            Color tint = IsSnowy(at) ? new Color(0.66f, 0.77f, 0.91f) : Color.white;
            // Width varies between 0.9 and 1.1 of size. Peak alpha is 0.6 to 0.95 times strength,
            // so strength 0.5 gives 0.3 to 0.475.
            Place(at, new Vector3(size * (0.9f + Random.value * 0.2f), 1, size), yaw,
                patchTextures?[Random.Range(0, patchTextures.Length)], tint, (0.6f + Random.value * 0.35f) * strength);
        }

        /// <summary>Prints are dark blue, a little lighter on snow. A left print is mirrored.</summary>
        public void PlaceFootprint(Vector3 at, float length, float yaw, bool left)
        {
            EnsureAssets();
            Color tint = IsSnowy(at) ? new Color(0.23f, 0.29f, 0.4f) : new Color(0.086f, 0.125f, 0.227f);
            // A negative x scale mirrors the texture for a left print. Width is 0.9 of length.
            Place(at, new Vector3((left ? -1f : 1f) * length * 0.9f, 1, length), yaw, footTexture, tint, 0.85f);
        }

        private void Place(Vector3 at, Vector3 scale, float yaw, Texture2D tex, Color tint, float peak)
        {
            EnsureAssets();
            if (!tex || !HufsaPrefabs.SpriteShader)
            {
                return;
            }
            // The ray runs from 3 above the point to 5 below it; with no ground in that span
            // nothing is placed.
            if (!Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 8f, groundMask))
            {
                return;
            }
            Vector3 point = hit.point;
            Vector3 normal = hit.normal;
            float waterLevel = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : float.MinValue;
            // Below the waterline the decal floats just above the water and faces straight up.
            if (point.y < waterLevel)
            {
                point.y = waterLevel + 0.05f;
                normal = Vector3.up;
            }
            GameObject go = new GameObject("HufsaFrostDecal");
            // The lift cycles through eight steps, from 0.03 to 0.058, so overlapping decals sit
            // at slightly different heights.
            go.transform.position = point + normal * (0.03f + (layer++ % 8) * 0.004f);
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0, yaw, 0);
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = quad;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            // Each decal owns its material, so it can fade on its own; Remove destroys it.
            Material mat = new Material(HufsaPrefabs.SpriteShader) { mainTexture = tex };
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            decals.Add(new Decal { Go = go, Mat = mat, Tint = tint, Born = Time.time, Peak = peak });
            // New decals go on the end, so index 0 is always the oldest.
            if (decals.Count > MaxDecals)
            {
                Remove(0);
            }
        }

        private void Update()
        {
            if (decals.Count == 0)
            {
                return;
            }
            // A lifetime below one second is raised to one.
            float life = Mathf.Max(1f, HufsaConfig.TrailLifetime.Value);
            // Ambient grey 0.2 gives 0.5; anything from 0.4 up gives full brightness, and the
            // floor is 0.2.
            float bright = Mathf.Clamp(RenderSettings.ambientLight.grayscale * 2.5f, 0.2f, 1f);

            // Walking backwards keeps RemoveAt from skipping the next entry.
            for (int i = decals.Count - 1; i >= 0; i--)
            {
                Decal d = decals[i];
                float t = 1f - (Time.time - d.Born) / life;
                if (t <= 0f || !d.Go)
                {
                    Remove(i);
                    continue;
                }
                Color c = d.Tint * bright;
                // With a 10 second life and an age of 5, t is 0.5, t^0.7 is about 0.616, and a
                // 0.85 peak gives about 0.52 alpha.
                c.a = d.Peak * Mathf.Pow(t, 0.7f);
                d.Mat.color = c;
            }
        }

        private void Remove(int i)
        {
            Decal d = decals[i];
            if (d.Go)
            {
                Destroy(d.Go);
            }
            if (d.Mat)
            {
                Destroy(d.Mat);
            }
            decals.RemoveAt(i);
        }

        /// <summary>Whether the ground under a point lies below the waterline.</summary>
        public static bool OverWater(Vector3 at)
        {
            // Counts only ground more than 0.4 below the water level, and returns false without a
            // zone system or ground height.
            return ZoneSystem.instance &&
                   ZoneSystem.instance.GetGroundHeight(at, out float h) &&
                   h < ZoneSystem.instance.m_waterLevel - 0.4f;
        }

        private static bool IsSnowy(Vector3 at)
        {
            if (WorldGenerator.instance == null)
            {
                return false;
            }
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(at);
            // Only the Mountain and DeepNorth biomes count as snowy.
            return biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth;
        }

        private class Decal
        {
            public GameObject Go;
            public Material Mat;
            public Color Tint;
            public float Born;
            public float Peak;
        }
    }
}
