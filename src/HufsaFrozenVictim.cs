/*
 * Leaves a statue where a player froze, dressed and posed like them, glazed in ice and ringed with
 * ice spikes. CreatePrefabs registers one persistent networked prefab that carries a capsule
 * collider, a Destructible that borrows ice sounds and effects, an optional ice drop and this
 * component. Spawn copies the player's look values, name and a random seed into the new statue's
 * ZDO, and sets the ready flag last. On every client, Update waits for that flag and runs Build
 * once. Build dresses a stripped copy of the Player prefab from the statue's ZDO, poses it, tints
 * its materials and adds spikes placed from the seed. The spike mesh and ice material are made
 * once and shared by all statues, while each statue's tinted material copies are destroyed with
 * it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Hufsa
{
    // A statue left where a player froze: their look copied from their ZDO, glazed in ice and
    // ringed with ice spikes. Breaking it drops ice blocks when the game has the item.
    internal class HufsaFrozenVictim : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// Used both to register the prefab and to look it up again through ZNetScene in Spawn.
        /// </summary>
        public const string PrefabName = "Hufsa_FrozenVictim";
        public const string IceName = "Ice"; // the inventory block ("Ice"); the world rock is "ice_rock1"

        /// <summary>
        /// Keys on the statue's ZDO, written by Spawn and read by Update, GetHoverName and Build.
        /// </summary>
        private const string ReadyKey = "hufsa_frozen_ready";
        private const string NameKey = "hufsa_frozen_name";
        private const string SeedKey = "hufsa_frozen_seed";

        /// <summary>
        /// Cached in Awake; its ZDO is the only source of the statue's looks, name and seed.
        /// </summary>
        private ZNetView nview;
        /// <summary>
        /// Set before Build runs, so each instance builds at most once, even if Build throws.
        /// </summary>
        private bool built;
        /// <summary>
        /// Set once Glaze has swapped in per-statue copies; until then the renderers still hold
        /// the Player prefab's shared materials, which OnDestroy must not destroy.
        /// </summary>
        private bool glazed;
        /// <summary>
        /// Built lazily by the first AddSpikes call. OnDestroy leaves the material alone because
        /// every statue shares it.
        /// </summary>
        private static Mesh spikeMesh;
        private static Material iceMaterial;

        internal static void CreatePrefabs()
        {
            // An "Ice" prefab without an ItemDrop can't be put in a drop table, so it is treated
            // as missing.
            GameObject iceItem = PrefabManager.Instance.GetPrefab(IceName);
            if (iceItem != null && iceItem.GetComponent<ItemDrop>() == null)
            {
                iceItem = null;
            }
            if (iceItem == null)
            {
                HufsaPlugin.Log.LogWarning("No 'Ice' item in this game; frozen statues drop nothing.");
            }

            GameObject statue = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
            foreach (MeshRenderer r in statue.GetComponents<MeshRenderer>())
            {
                DestroyImmediate(r);
            }
            foreach (MeshFilter f in statue.GetComponents<MeshFilter>())
            {
                DestroyImmediate(f);
            }
            foreach (Collider c in statue.GetComponents<Collider>())
            {
                DestroyImmediate(c);
            }
            // OnGround's mask includes static_solid, so a later statue can be stood on top of an
            // earlier one.
            statue.layer = LayerMask.NameToLayer("static_solid");
            statue.GetComponent<ZNetView>().m_persistent = true;

            // With centre 0.75 and height 1.5, the capsule runs from the statue's feet (y 0) up to
            // y 1.5.
            CapsuleCollider col = statue.AddComponent<CapsuleCollider>();
            col.center = new Vector3(0f, 0.75f, 0f);
            col.radius = 0.45f;
            col.height = 1.5f;

            Destructible dest = statue.AddComponent<Destructible>();
            // A zero or negative config value still gives the statue 1 health.
            dest.m_health = Mathf.Max(1f, HufsaConfig.FrozenVictimHealth.Value);
            // Tier 0 lets any tool damage it. Only fire is marked Weak.
            dest.m_minToolTier = 0;
            dest.m_damages = new HitData.DamageModifiers { m_fire = HitData.DamageModifier.Weak };

            Destructible ice = FindIceDestructible();
            if (ice != null)
            {
                dest.m_hitEffect = ice.m_hitEffect;
                dest.m_destroyedEffect = ice.m_destroyedEffect;
                dest.m_hitNoise = ice.m_hitNoise;
                dest.m_destroyNoise = ice.m_destroyNoise;
            }
            else
            {
                HufsaPlugin.Log.LogWarning("No ice block found to borrow breaking sounds from; the statue breaks silently.");
            }

            if (iceItem != null)
            {
                // One roll (min and max both 1) from a single entry, so breaking the statue always
                // drops one stack of 2 to 5 ice when the item exists.
                statue.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = new DropTable
                {
                    m_dropMin = 1,
                    m_dropMax = 1,
                    m_drops = new List<DropTable.DropData>
                    {
                        new DropTable.DropData { m_item = iceItem, m_stackMin = 2, m_stackMax = 5, m_weight = 1f }
                    }
                };
            }

            // Added to the prefab itself, so every spawned instance runs Awake and Update.
            statue.AddComponent<HufsaFrozenVictim>();

            // Registering the prefab is what lets Spawn find it later with ZNetScene.GetPrefab.
            PrefabManager.Instance.AddPrefab(statue);
        }

        private static Destructible FindIceDestructible()
        {
            // The candidates are tried in order, and the first one with a Destructible anywhere in
            // its hierarchy, inactive children included, is used. Returns null when none has one.
            foreach (string candidate in new[] { "IceBlocker", "ice_rock1", "ice1" })
            {
                GameObject p = PrefabManager.Instance.GetPrefab(candidate);
                Destructible d = p != null ? p.GetComponentInChildren<Destructible>(true) : null;
                if (d != null)
                {
                    return d;
                }
            }
            return null;
        }

        internal static void MarkLocalDeath(Player player)
        {
            // Does nothing when frozen victims are switched off in config.
            if (!HufsaConfig.FrozenVictims.Value || player == null) return;
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            // When the player looks straight up or down, the flattened forward is near zero. For
            // example, (0,1,0) flattens to (0,0,0) and falls back to world forward.
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
            // A negative FrozenVictimAhead is clamped to 0, which puts the statue at the player's
            // feet. The statue keeps the player's own rotation.
            Vector3 at = OnGround(player.transform.position + forward * Mathf.Max(0f, HufsaConfig.FrozenVictimAhead.Value), player.transform.position.y);
            if (Spawn(player, at, player.transform.rotation))
            {
                // The time is stamped only after a successful spawn, so SkipRagdoll can only say
                // yes when a statue really exists.
                localFrozenAt = Time.time;
            }
        }

        /// <summary>
        /// Zero means the mask hasn't been built yet.
        /// </summary>
        private static int groundMask;

        private static Vector3 OnGround(Vector3 at, float near)
        {
            if (groundMask == 0)
            {
                groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
            }

            // The ray starts 1.5 above the reference height and reaches 4 down. For a player at y
            // 30, it finds surfaces between y 31.5 and y 27.5 under the target spot's x and z.
            if (Physics.Raycast(new Vector3(at.x, near + 1.5f, at.z), Vector3.down, out RaycastHit hit, 4f,
                groundMask))
            {
                at.y = hit.point.y;
            }
            else
            {
                at.y = near; // nothing under the spot; stand it where they fell
            }

            return at;
        }

        // True once, shortly after the local player was frozen, so their ragdoll can be skipped.
        internal static bool SkipRagdoll(Player player)
        {
            // A negative value means no freeze is waiting.
            if (player != Player.m_localPlayer || localFrozenAt < 0f)
            {
                return false;
            }
            // The stamp is cleared on every call that gets past the guard. A second call returns
            // false, and a stamp older than 2 s is cleared and also returns false.
            bool fresh = Time.time - localFrozenAt < 2f;
            localFrozenAt = -1f;
            return fresh;
        }

        /// <summary>
        /// Places a statue 2.5 m ahead of the player, turned to face them. It ignores the
        /// FrozenVictims switch and sets no ragdoll stamp.
        /// </summary>
        internal static bool Preview(Player player)
        {
            if (player == null)
            {
                return false;
            }

            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 at = OnGround(player.transform.position + forward * 2.5f, player.transform.position.y);
            return Spawn(player, at, Quaternion.LookRotation(-forward));
        }

        /// <summary>
        /// Returns false when the prefab isn't registered in ZNetScene or the player has no ZDO.
        /// Any exception is logged and also gives false.
        /// </summary>
        private static bool Spawn(Player player, Vector3 at, Quaternion rotation)
        {
            try
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
                ZDO look = player.m_nview != null ? player.m_nview.GetZDO() : null;
                if (prefab == null || look == null)
                {
                    return false;
                }

                GameObject statue = Instantiate(prefab, at, rotation);
                ZNetView nv = statue.GetComponent<ZNetView>();
                ZDO zdo = nv.GetZDO();

                // Each look value is copied with a default of 0 when the player's ZDO lacks it.
                foreach (int hash in LookInts)
                {
                    zdo.Set(hash, look.GetInt(hash, 0), false);
                }
                // Missing colours default to white.
                zdo.Set(ZDOVars.s_skinColor, look.GetVec3(ZDOVars.s_skinColor, Vector3.one));
                zdo.Set(ZDOVars.s_hairColor, look.GetVec3(ZDOVars.s_hairColor, Vector3.one));
                // The no-hair and no-beard flags are set from the copied hair and beard items
                // being 0.
                zdo.Set(ZDOVars.s_noHair, look.GetInt(ZDOVars.s_hairItem, 0) == 0);
                zdo.Set(ZDOVars.s_noBeard, look.GetInt(ZDOVars.s_beardItem, 0) == 0);

                zdo.Set(NameKey, player.GetPlayerName());
                // The seed fixes the spike layout, so every client that reads it builds the same
                // spikes. Random.Range excludes its upper bound, so int.MaxValue itself is never
                // picked.
                zdo.Set(SeedKey, UnityEngine.Random.Range(int.MinValue, int.MaxValue));
                zdo.Set(ReadyKey, true); // last: the statue builds once this is set

                HufsaPlugin.Log.LogInfo($"{player.GetPlayerName()} was frozen by Hufsa");
                return true;
            }
            catch (Exception e)
            {
                HufsaPlugin.Log.LogWarning($"Couldn't freeze the victim: {e}");
                return false;
            }
        }

        private void Awake()
        {
            this.nview = this.GetComponent<ZNetView>();
        }

        private void Update()
        {
            // Runs every frame until the ZNetView is valid and the ready flag is true.
            if (this.built || this.nview == null || !this.nview.IsValid()
                || !this.nview.GetZDO().GetBool(ReadyKey, false))
            {
                return;
            }
            // Both flags are set before Build, so a failing build is logged once and never tried
            // again.
            this.built = true;
            this.enabled = false; // once, and then never Update() again
            try
            {
                Build();
            }
            catch (Exception e)
            {
                HufsaPlugin.Log.LogWarning($"Couldn't build the frozen statue: {e}");
            }
        }

        public string GetHoverName()
        {
            // Reads an empty name when the view is invalid or no name was stored, which gives
            // "Frozen viking".
            string name = this.nview != null && this.nview.IsValid() ? this.nview.GetZDO().GetString(NameKey, "") : "";
            return string.IsNullOrEmpty(name) ? "Frozen viking" : "Frozen " + name;
        }

        /// <summary>
        /// The hover text is just the name; there is no interaction prompt.
        /// </summary>
        public string GetHoverText() => this.GetHoverName();

        public float GetHoverOffset() => 0f;

        private void OnDestroy()
        {
            // The ice-tinted material copies are ours to clean up. (The spike mesh and material are
            // shared across all statues and never destroyed.)
            if (!this.glazed)
            {
                return;
            }
            foreach (Renderer renderer in this.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    // Every other material on the statue is a per-statue copy made by Glaze.
                    if (material != null && material != iceMaterial)
                    {
                        Destroy(material);
                    }
                }
            }
        }

        private void Build()
        {
            // Without a Player prefab nothing is built, and because the built flag is already set,
            // it is not tried again.
            GameObject playerPrefab = ZNetScene.instance.GetPrefab("Player");
            if (playerPrefab == null)
            {
                return;
            }

            // The copy is built under an inactive holder so its components can be stripped before Awake.
            GameObject holder = new GameObject("Looks");
            holder.SetActive(false);
            holder.transform.SetParent(this.transform, false);

            // Parented without keeping world position, then zeroed, so the copy sits exactly on
            // the statue.
            GameObject human = Instantiate(playerPrefab, holder.transform, false);
            human.transform.localPosition = Vector3.zero;
            human.transform.localRotation = Quaternion.identity;
            // The first pass keeps VisEquipment so it can dress the copy.
            StripToLooks(human, true);

            VisEquipment vis = human.GetComponent<VisEquipment>();
            if (vis != null)
            {
                // Points the equipment at the statue's ZNetView, so it dresses from the values
                // Spawn copied into this ZDO.
                vis.m_nViewOverride = this.nview;
            }
            // Activating the holder wakes only what survived the first strip.
            holder.SetActive(true);
            if (vis != null)
            {
                vis.UpdateVisuals();
                vis.UpdateVisuals();
            }
            // The second pass removes VisEquipment too, along with anything added under the copy
            // since the first pass.
            StripToLooks(human, false);

            Transform visual = human.transform.Find("Visual");
            // Uses the animator on the "Visual" child when that child exists, and otherwise the
            // first animator found anywhere in the copy.
            Animator animator = visual != null ? visual.GetComponent<Animator>() : human.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                // AlwaysAnimate lets the manual updates below take effect. With root motion off,
                // the pose can't move the body away from the holder.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.applyRootMotion = false;
                animator.Rebind();
                animator.Update(0f);

                // Parameters missing from the controller are left out rather than set.
                SetParam(animator, "onGround", true);
                SetParam(animator, "inWater", false);
                SetParam(animator, "forward_speed", 0f);
                SetParam(animator, "sideway_speed", 0f);
                animator.SetTrigger("emote_cower");

                // Steps the animator in 0.05 s slices. For example, 0.12 s runs updates of 0.05,
                // 0.05 and 0.02. A setting of 0 runs no steps.
                float poseSeconds = Mathf.Max(0f, HufsaConfig.FrozenPoseSeconds.Value);
                for (float elapsed = 0f; elapsed < poseSeconds; elapsed += 0.05f)
                {
                    animator.Update(Mathf.Min(0.05f, poseSeconds - elapsed));
                }
                Destroy(animator); // a static frame from here
            }

            Glaze(human);
            this.glazed = true;
            // Spikes go under the holder rather than the body. A missing seed reads as 0.
            AddSpikes(holder.transform, human.transform, this.nview.GetZDO().GetInt(SeedKey, 0));
        }

        private static void SetParam(Animator animator, string name, object value)
        {
            // Sets a parameter only when one of that name exists and its type matches the value.
            // Either way, the first parameter with that name ends the search.
            foreach (AnimatorControllerParameter param in animator.parameters)
            {
                if (param.name != name)
                {
                    continue;
                }
                if (value is bool b && param.type == AnimatorControllerParameterType.Bool)
                {
                    animator.SetBool(name, b);
                }
                else if (value is float f && param.type == AnimatorControllerParameterType.Float)
                {
                    animator.SetFloat(name, f);
                }
                return;
            }
        }

        // Reduces the player copy to its looks: transforms, animator, renderers and meshes (and, while
        // dressing, the VisEquipment). Up to four rounds, since some components can't go before others.
        private static void StripToLooks(GameObject root, bool keepDressing)
        {
            // Transforms, animators, renderers, mesh filters and LOD groups always stay;
            // VisEquipment stays only while dressing.
            bool MayStay(Component c) => c is Transform || c is Animator
                || c is MeshRenderer || c is SkinnedMeshRenderer || c is MeshFilter || c is LODGroup
                || keepDressing && c is VisEquipment;

            // Each round removes behaviours, then joints, then cloth, then any other component
            // that isn't kept. The loop ends after the first round in which nothing failed to be
            // destroyed; whatever still fails after four rounds stays.
            for (int round = 0; round < 4; round++)
            {
                bool blocked = false;
                blocked |= DestroyAll<MonoBehaviour>(root, MayStay);
                blocked |= DestroyAll<Joint>(root, MayStay);
                blocked |= DestroyAll<Cloth>(root, MayStay);
                blocked |= DestroyAll<Component>(root, MayStay);

                if (!blocked)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Works on a snapshot that includes inactive children. Entries already destroyed earlier
        /// in the same pass show up as null and are skipped. Returns true if any DestroyImmediate
        /// threw.
        /// </summary>
        private static bool DestroyAll<T>(GameObject root, Func<Component, bool> keep) where T : Component
        {
            bool blocked = false;
            foreach (T c in root.GetComponentsInChildren<T>(true))
            {
                if (c == null || keep(c))
                {
                    continue;
                }
                try
                {
                    DestroyImmediate(c);
                }
                catch
                {
                    blocked = true;
                }
            }
            return blocked;
        }

        private static void Glaze(GameObject statue)
        {
            // A tint of 0 leaves the colours unchanged, but gloss and metallic are still adjusted
            // and emission turns black.
            float v = Mathf.Clamp01(HufsaConfig.FrozenTint.Value);
            foreach (Renderer renderer in statue.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null)
                    {
                        continue;
                    }
                    // Each slot gets its own copy, so the shared originals on the Player prefab
                    // are never changed.
                    Material m = new Material(mats[i]);
                    TintColor(m, "_Color", v);
                    TintColor(m, "_SkinColor", v);
                    if (m.HasProperty("_Glossiness"))
                    {
                        // Gloss is raised to at least 0.75, and metallic is capped at 0.1.
                        m.SetFloat("_Glossiness", Mathf.Max(m.GetFloat("_Glossiness"), 0.75f));
                    }
                    if (m.HasProperty("_Metallic"))
                    {
                        m.SetFloat("_Metallic", Mathf.Min(m.GetFloat("_Metallic"), 0.1f));
                    }
                    if (m.HasProperty("_EmissionColor"))
                    {
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", new Color(0.05f, 0.09f, 0.14f) * v);
                    }
                    mats[i] = m;
                }
                renderer.sharedMaterials = mats;

                // A skin color set on the renderer's property block wins over the material's.
                if (renderer.HasPropertyBlock())
                {
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(block);
                    Vector4 skin = block.GetVector("_SkinColor");
                    // A zero vector is taken to mean no skin colour was set, so it is left alone.
                    if (skin != Vector4.zero)
                    {
                        block.SetColor("_SkinColor", Color.Lerp(skin, Ice, v));
                    }
                    renderer.SetPropertyBlock(block);
                }

                renderer.shadowCastingMode = ShadowCastingMode.On;
            }
        }

        private static void TintColor(Material m, string prop, float k)
        {
            if (!m.HasProperty(prop))
            {
                return;
            }
            Color c = m.GetColor(prop);
            Color frost = Color.Lerp(c, Ice * Mathf.Max(0.55f, c.grayscale + 0.35f), k);
            frost.a = c.a;
            m.SetColor(prop, frost);
        }

        /// <summary>
        /// The ZDO int keys that Spawn copies from player to statue.
        /// </summary>
        private static readonly int[] LookInts =
        {
            ZDOVars.s_modelIndex, ZDOVars.s_hairItem, ZDOVars.s_beardItem, ZDOVars.s_helmetItem,
            ZDOVars.s_chestItem, ZDOVars.s_legItem, ZDOVars.s_shoulderItem, ZDOVars.s_shoulderItemVariant,
            ZDOVars.s_shoulderItemQuality, ZDOVars.s_utilityItem, ZDOVars.s_trinketItem, ZDOVars.s_rightItem,
            ZDOVars.s_rightItemQuality, ZDOVars.s_leftItem, ZDOVars.s_leftItemVariant, ZDOVars.s_leftItemQuality,
            ZDOVars.s_rightBackItem, ZDOVars.s_rightBackItemQuality, ZDOVars.s_leftBackItem, ZDOVars.s_leftBackItemVariant,
            ZDOVars.s_leftBackItemQuality
        };
        /// <summary>
        /// −1 means no freeze is waiting for SkipRagdoll.
        /// </summary>
        private static float localFrozenAt = -1f;
        private static readonly Color Ice = new Color(0.72f, 0.86f, 1f);

        /// <summary>
        /// Spike i takes entry i mod 14. The repeated entries put more spikes on Spine2 and Head.
        /// With 20 spikes, spikes 14–19 reuse the first six entries.
        /// </summary>
        private static readonly string[] SpikeBones =
        {
            "Spine2", "Spine2", "Spine2", "Spine1", "Spine1", "Spine", "Neck", "Head", "Head",
            "LeftShoulder", "RightShoulder", "LeftArm", "RightArm", "Hips"
        };

        private static void AddSpikes(Transform holder, Transform statue, int seed)
        {
            if (spikeMesh == null)
            {
                spikeMesh = BuildSpikeMesh();
            }
            if (iceMaterial == null)
            {
                iceMaterial = BuildIceMaterial(statue);
            }

            // When several transforms share a name, the first one found is used.
            Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            foreach (Transform t in statue.GetComponentsInChildren<Transform>(true))
            {
                if (!bones.ContainsKey(t.name)) // the first of each name wins
                {
                    bones[t.name] = t;
                }
            }

            // The number and order of Rand calls fix the layout. Changing them rearranges the
            // spikes on statues already in the world.
            System.Random rng = new System.Random(seed);
            float Rand(float lo, float hi) => lo + (float)rng.NextDouble() * (hi - lo);

            // Spikes lean against the holder's forward axis.
            Vector3 forward = -holder.forward;
            Vector3 up = holder.up;
            Vector3 side = holder.right;
            // Used when a bone is missing. The spike then starts between 0.8 and 1.7 above the
            // holder.
            Vector3 head = holder.position + up * 1.2f;

            // A negative spike count gives no spikes.
            int count = Mathf.Max(0, HufsaConfig.FrozenSpikes.Value);
            for (int i = 0; i < count; i++)
            {
                string bone = SpikeBones[i % SpikeBones.Length];
                Vector3 origin;
                if (bones.TryGetValue(bone, out Transform bt))
                {
                    origin = bt.position;
                }
                else
                {
                    origin = head + up * Rand(-0.4f, 0.5f);
                }
                float sides = Rand(-1f, 1f);
                // Spikes on Left and Right bones keep to their own side; other spikes may go
                // either way.
                if (bone.StartsWith("Left")) sides = -Mathf.Abs(sides);
                else if (bone.StartsWith("Right")) sides = Mathf.Abs(sides);
                origin += forward * 0.08f + side * sides * 0.12f;

                Vector3 dir = (forward + up * Rand(0.05f, 0.7f) + side * sides * 0.55f).normalized;
                // Spikes are 0.175–0.475 long, and those on the head are 70% of that:
                // 0.1225–0.3325.
                float length = Rand(0.175f, 0.475f) * (bone == "Head" ? 0.7f : 1f);
                float thickness = Rand(0.05f, 0.1f);

                GameObject spike = new GameObject("IceSpike");
                spike.transform.SetParent(holder, false);
                spike.transform.position = origin;
                spike.transform.rotation = Quaternion.LookRotation(dir, up) * Quaternion.Euler(0f, 0f, Rand(0f, 360f));
                // The mesh runs from z 0 to a tip at z 1 with a base radius of 0.5. This scale
                // therefore gives exactly `length` and a base width of `thickness`.
                spike.transform.localScale = new Vector3(thickness, thickness, length);

                spike.AddComponent<MeshFilter>().sharedMesh = spikeMesh;
                spike.AddComponent<MeshRenderer>().sharedMaterial = iceMaterial;
            }
        }

        private static Mesh BuildSpikeMesh()
        {
            // A hexagonal base at z 0 narrows to a ring at 0.8 of its width at z 0.18, then meets
            // a tip at z 1. Each of the six sides adds two collar triangles, one tip triangle and
            // one cap triangle, 24 in all.
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            const int sides = 6;
            for (int i = 0; i < sides; i++)
            {
                float a = i * Mathf.PI * 2f / sides;
                float b = (i + 1) * Mathf.PI * 2f / sides;
                Vector3 r0 = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * 0.5f;
                Vector3 r1 = new Vector3(Mathf.Cos(b), Mathf.Sin(b), 0f) * 0.5f;
                Vector3 t0 = new Vector3(r0.x * 0.8f, r0.y * 0.8f, 0.18f);
                Vector3 t1 = new Vector3(r1.x * 0.8f, r1.y * 0.8f, 0.18f);
                Vector3 tip = new Vector3(0f, 0f, 1f);
                AddTri(verts, tris, r0, t0, r1);
                AddTri(verts, tris, r1, t0, t1);
                AddTri(verts, tris, t0, tip, t1);
                AddTri(verts, tris, Vector3.zero, r0, r1); // base cap
            }
            Mesh mesh = new Mesh { name = "HufsaIceSpike" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AddTri(List<Vector3> v, List<int> t, Vector3 a, Vector3 b, Vector3 c)
        {
            // No vertices are shared, so RecalculateNormals gives flat, faceted ice faces.
            t.Add(v.Count);
            v.Add(a);
            t.Add(v.Count);
            v.Add(b);
            t.Add(v.Count);
            v.Add(c);
        }

        private static Material BuildIceMaterial(Transform statue)
        {
            // Tries the Custom/Creature shader first, then the shader of the first renderer found
            // on the statue, then Standard. Because the material is static, the first statue built
            // decides the shader for all of them.
            Shader shader = Shader.Find("Custom/Creature");
            if (shader == null)
            {
                Renderer r = statue.GetComponentInChildren<Renderer>(true);
                shader = r != null && r.sharedMaterial != null ? r.sharedMaterial.shader : Shader.Find("Standard");
            }
            Material m = new Material(shader) { name = "HufsaIce" };
            if (m.HasProperty("_MainTex"))
            {
                // With a white texture and no normal map, the spike's look comes from the colour,
                // gloss and emission set below.
                m.SetTexture("_MainTex", Texture2D.whiteTexture);
            }
            if (m.HasProperty("_BumpMap"))
            {
                m.SetTexture("_BumpMap", null);
            }
            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", new Color(0.78f, 0.9f, 1f));
            }
            if (m.HasProperty("_Glossiness"))
            {
                m.SetFloat("_Glossiness", 0.9f);
            }
            if (m.HasProperty("_Metallic"))
            {
                m.SetFloat("_Metallic", 0.05f);
            }
            if (m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", new Color(0.12f, 0.2f, 0.3f));
            }
            return m;
        }
    }
}
