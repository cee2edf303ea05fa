/*
 * Keeps a capped list of frost decals and fades each one from its peak alpha to zero over the
 * trail lifetime. PlacePatch and PlaceFootprint choose tint, scale and peak, then share Place.
 * The quad and textures are built on first use; Place raycasts to the ground and spawns an object
 * with its own material. Update tints every decal by the ambient light and destroys expired or
 * lost ones, and the oldest is dropped when the list passes its cap.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hufsa
{
    /// <summary>
    /// Frost where one of them has been.  Steps leave dark-blue footprints and, between
    /// them, irregular dark patches; both fade out over the trail lifetime.  The textures
    /// come from HufsaModel.  The fade is the warning: a patch that is still dark was made
    /// recently.
    ///
    /// Decals are single quads under the sprite shader, drawn with alpha blending.  They
    /// sit 0.03 m out along the ground normal so they read as frosted ground rather than
    /// holes in it.
    /// </summary>
    internal class FrostDecals : MonoBehaviour
    {
        internal static FrostDecals Instance;

        /// <summary>
        /// Once the list exceeds this, the oldest decal is removed, so at most 160 remain after
        /// each Place.
        /// </summary>
        private const int MaxDecals = 160;

        private Mesh quad;
        private Texture2D[] patchTextures;
        private Texture2D footTexture;
        private int groundMask;
        /// <summary>
        /// Cycles successive decals over eight heights from 0.03 to 0.058 m off the ground, so
        /// overlapping quads sit at different depths.
        /// </summary>
        private int layer;

        private void Awake()
        {
            Instance = this;
            groundMask = LayerMask.GetMask("terrain", "Default", "static_solid", "Default_small", "piece");
        }

        /// <summary>
        /// Runs on every placement but builds only once; the quad check stands for the textures too.
        /// </summary>
        private void EnsureAssets()
        {
            if (quad) return;
            quad = new Mesh { name = "HufsaDecalQuad" };
            // A flat 1 x 1 quad in the XZ plane facing +Y, so Place can turn it onto the ground
            // normal.
            quad.SetVertices(new List<Vector3>
            {
                new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f),
                new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f),
            });
            quad.SetUVs(0, new List<Vector2>
            {
                new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1),
            });
            quad.SetTriangles(new[] { 0, 2, 1, 1, 2, 3 }, 0);
            quad.RecalculateNormals();
            quad.RecalculateBounds();

            // Five baked variants of the same patch recipe, picked at random per decal.
            patchTextures = new[] { 11, 23, 37, 51, 67 }.Select(HufsaModel.FrostPatchTexture).ToArray();
            footTexture = HufsaModel.FootprintTexture();
        }

        public void PlacePatch(Vector3 at, float size, float yaw, float strength)
        {
            EnsureAssets(); // before the texture is picked
            // On snow, a patch is just less white there — never an opaque pale slab on a
            // snowfield.
            var tint = IsSnowy(at) ? new Color(0.66f, 0.77f, 0.91f) : Color.white;
            // Width varies from 90 to 110% of size while depth stays at size. Alpha peaks at 60 to
            // 95% of strength, so strength 1 gives 0.6 to 0.95.
            Place(at, new Vector3(size * (0.9f + UnityEngine.Random.value * 0.2f), 1f, size),
                yaw, patchTextures?[UnityEngine.Random.Range(0, patchTextures.Length)], tint,
                (0.6f + UnityEngine.Random.value * 0.35f) * strength);
        }

        public void PlaceFootprint(Vector3 at, float length, float yaw, bool left)
        {
            EnsureAssets();
            // A dark navy shadow pressed *into* the ground, not a pale second-foot shape:
            // over the biome ground it reads as frost in a depression, over snow it stays
            // dark against the white.
            var tint = IsSnowy(at)
                ? new Color(0.23f, 0.29f, 0.40f)
                : new Color(0.086f, 0.125f, 0.227f);   // #16203A
            // A negative X scale mirrors the print for the left foot; its width is 90% of its
            // length.
            Place(at, new Vector3((left ? -1f : 1f) * length * 0.9f, 1f, length),
                yaw, footTexture, tint, 0.85f);
        }

        private void Place(Vector3 at, Vector3 scale, float yaw, Texture2D tex, Color tint, float peak)
        {
            EnsureAssets();
            if (!tex || !HufsaPrefabs.SpriteShader) return;

            // Casts from 3 m above the point down 8 m, so ground up to 5 m below is found; with no
            // hit nothing is placed.
            if (!Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out var hit, 8f, groundMask)) return;
            var p = hit.point;
            var normal = hit.normal;

            // Below the water line the decal sits on the water surface.
            if (ZoneSystem.instance != null && p.y < ZoneSystem.instance.m_waterLevel)
            {
                p.y = ZoneSystem.instance.m_waterLevel + 0.05f;
                normal = Vector3.up;
            }

            var go = new GameObject("HufsaFrostDecal");
            go.transform.position = p + normal * (0.03f + (layer++ % 8) * 0.004f);
            // Turns up onto the ground normal first, then applies the yaw about that normal.
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal)
                                  * Quaternion.Euler(0f, yaw, 0f);
            go.transform.localScale = scale;

            go.AddComponent<MeshFilter>().sharedMesh = quad;
            var mr = go.AddComponent<MeshRenderer>();
            // Each decal gets its own material so it can fade on its own.
            var mat = new Material(HufsaPrefabs.SpriteShader) { mainTexture = tex };
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            decals.Add(new Decal { Go = go, Mat = mat, Tint = tint,
                                   Born = Time.time, Peak = peak });

            // Only one decal is added per call, so removing index 0 once brings the count back to
            // the cap.
            if (decals.Count > MaxDecals) Remove(0);
        }

        private void Update()
        {
            if (decals.Count == 0) return;
            // The one-second floor keeps the age ratio from dividing by zero or a tiny lifetime.
            float life = Mathf.Max(1f, HufsaConfig.TrailLifetime.Value);

            // Decals darken with the ambient light.
            float light = Mathf.Clamp(RenderSettings.ambientLight.grayscale * 2.5f, 0.2f, 1f);

            // Walks backward so Remove(i) does not shift decals that have not been visited yet.
            for (int i = decals.Count - 1; i >= 0; i--)
            {
                var d = decals[i];
                float age = Time.time - d.Born;
                float k = 1f - age / life;   // 1 -> 0
                if (k <= 0f || !d.Go)
                {
                    Remove(i);
                    continue;
                }
                var c = d.Tint * light;
                // The 0.7 power keeps decals dark longer before they fade: at half life, k = 0.5
                // gives about 0.62 of peak.
                c.a = d.Peak * Mathf.Pow(k, 0.7f);
                d.Mat.color = c;
            }
        }

        /// <summary>
        /// Destroys the object and its own material, then drops the entry.
        /// </summary>
        private void Remove(int i)
        {
            var d = decals[i];
            if (d.Go) Destroy(d.Go);
            if (d.Mat) Destroy(d.Mat);
            decals.RemoveAt(i);
        }

        /// <summary>True where the ground is under water — a hunt's footprint sequence stops there.</summary>
        public static bool OverWater(Vector3 at)
        {
            // True only when the ground is more than 0.4 m below the water level; false without a
            // ZoneSystem or when no height is found.
            return ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(at, out float h)
                && h < ZoneSystem.instance.m_waterLevel - 0.4f;
        }

        /// <summary>
        /// Mountain and DeepNorth count as snowy; returns false before the world generator exists.
        /// </summary>
        private static bool IsSnowy(Vector3 at)
        {
            if (WorldGenerator.instance == null) return false;
            var b = WorldGenerator.instance.GetBiome(at);
            return b == Heightmap.Biome.Mountain || b == Heightmap.Biome.DeepNorth;
        }

        private class Decal
        {
            public GameObject Go;
            public Material Mat;
            public Color Tint;
            public float Born;
            public float Peak;
        }

        private readonly List<Decal> decals = new List<Decal>();
    }
}
