/*
 * Sets up the mod and builds its two networked Hufsa prefabs. On load the plugin binds config,
 * registers a chill status effect, applies every Harmony patch in the assembly, attaches its
 * manager components to its own GameObject and adds a console command. Prefab building waits until
 * Jotunn reports vanilla creatures available. CreateAll then runs CreateMaterials first, because
 * the shared meshes and materials it fills are read by BuildVisual for both the Blob-based hunter
 * and the empty-prefab watcher. SpawnVanishPuff reuses the particle material later, at runtime,
 * for a short-lived burst object.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Hufsa
{
    /// <summary>
    /// Jotunn's compatibility check requires every peer to run this mod, with versions matching
    /// down to the minor number.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    internal class HufsaPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "jalnoza.hufsa";
        public const string PluginName = "Hufsa";
        public const string PluginVersion = "0.2.3";

        /// <summary>
        /// Assigned first thing in Awake and used by HufsaPrefabs for logging, so it is null until
        /// Awake has run.
        /// </summary>
        internal static ManualLogSource Log;

        private Harmony harmony;

        /// <summary>
        /// Awake runs the setup in order: Log is set before anything can log, and config is bound
        /// before the rest. Register only subscribes to a Jotunn event, so the prefabs do not exist
        /// yet when the components below are added. The components live on the plugin's own
        /// GameObject and share its lifetime.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            HufsaConfig.Bind(Config);

            HufsaPrefabs.Register();

            harmony = new Harmony(PluginGUID);
            // Applies every Harmony patch class in this assembly under the plugin's id, which is
            // the id UnpatchSelf removes in OnDestroy.
            harmony.PatchAll(typeof(HufsaPlugin).Assembly);

            // Each manager is a component on the plugin object rather than on a creature, so there
            // is one of each per game session whether or not Hufsa is spawned.
            gameObject.AddComponent<HufsaSpawner>();
            gameObject.AddComponent<HufsaAuraManager>();
            gameObject.AddComponent<FrostVisuals>();
            gameObject.AddComponent<FrostDecals>();
            gameObject.AddComponent<HufsaHuntState>();
            gameObject.AddComponent<HufsaDread>();
            gameObject.AddComponent<HufsaDebug>();
            gameObject.AddComponent<HufsaAudio>();
            gameObject.AddComponent<HufsaStare>();

            CommandManager.Instance.AddConsoleCommand(new HufsaCommand());

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        private void OnDestroy()
        {
            // The null-conditional covers an Awake that threw before the Harmony instance was
            // created.
            harmony?.UnpatchSelf();
        }
    }

    /// <summary>
    /// The static meshes and materials below are created once by CreateMaterials and assigned as
    /// sharedMesh or sharedMaterial. Every part of both prefabs therefore references the same
    /// assets.
    /// </summary>
    internal static class HufsaPrefabs
    {
        public const string HunterName = "Hufsa_Hunter";
        public const string WatcherName = "Hufsa_Watcher";
        public const string VisualName = "HufsaVisual";
        public const string BodyName = "Body";
        public const string NoseName = "Nose";
        public const string PupilName = "Pupil";
        public const string ToothName = "Tooth";

        private static Mesh bodyMesh;
        private static Mesh noseMesh;
        private static Material bodyMaterial;
        private static Material fingerMaterial;
        private static Material whiteMaterial;
        private static Material pupilMaterial;
        private static Material particleMaterial;
        private static Material glowMaterial;

        // Each arm is <ArmPivotN> → Axis → Twist → Reach → {Arm, ArmGlow, Finger…}.
        public const string ArmPivotName = "ArmPivot";   // + arm index
        public const string ArmAxisName = "Axis";
        public const string ArmTwistName = "Twist";
        public const string ArmReachName = "Reach";
        public const string ArmName = "Arm";
        public const string ArmGlowName = "ArmGlow";
        public const string FingerName = "Finger";       // + finger index

        /// <summary>
        /// Filled in CreateMaterials with the sprite shader, or the unlit-colour shader if that is
        /// missing, and stays null before then.
        /// </summary>
        internal static UnityEngine.Shader SpriteShader { get; private set; }

        /// <summary>
        /// The status effect lasts 1.5 seconds once applied and is registered with Jotunn here,
        /// immediately. The creatures are deferred to an event handler instead.
        /// </summary>
        public static void Register()
        {
            var effect = ScriptableObject.CreateInstance<SE_HufsaChill>();
            effect.name = "SE_HufsaChill";
            effect.m_name = "Hufsa's chill";
            effect.m_tooltip = "Something cold is near. Get away from it.";
            effect.m_ttl = 1.5f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

            // Creature prefabs are cloned from existing ones, which are only
            // available once vanilla prefabs are on the scene.
            CreatureManager.OnVanillaCreaturesAvailable += CreateAll;
        }

        /// <summary>
        /// CreateMaterials must come first because BuildVisual and AddArms read the meshes,
        /// materials and HufsaModel.Arms it prepares. Any exception is logged instead of escaping
        /// into the event, so a failure partway leaves earlier prefabs registered and later ones
        /// missing. The finally unsubscribes in every case, so this runs at most once per
        /// subscription.
        /// </summary>
        private static void CreateAll()
        {
            try
            {
                CreateMaterials();
                CreateHunter();
                CreateWatcher();
                HufsaFrozenVictim.CreatePrefabs();
            }
            catch (System.Exception e)
            {
                HufsaPlugin.Log.LogError("Failed to create Hufsa prefabs: " + e);
            }
            finally
            {
                CreatureManager.OnVanillaCreaturesAvailable -= CreateAll;
            }
        }

        private static void CreateHunter()
        {
            // The clone keeps the Blob's Character, BaseAI, Humanoid, ZNetView and collider
            // components, which the rest of this method edits rather than adds.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(HunterName, "Blob");
            // Reset the clone's scale so the whole rig is one consistent scale.
            prefab.transform.localScale = Vector3.one;

            // Hide the blob's own renderers and stop its emitters.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // The emission module is a struct handle onto the particle system, so setting enabled
            // on the local copy still turns emission off. The true argument includes inactive
            // children.
            foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                var em = ps.emission;
                em.enabled = false;
            }

            // Strips the Blob's loot, taming, breeding, growing and level-effect components from
            // the whole hierarchy.
            DestroyIfPresent<CharacterDrop>(prefab);
            DestroyIfPresent<Tameable>(prefab);
            DestroyIfPresent<Procreation>(prefab);
            DestroyIfPresent<Growup>(prefab);
            DestroyIfPresent<LevelEffects>(prefab);

            // Empty arrays rather than null clear every default, random and set item list, so the
            // creature starts with no inherited gear.
            var humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid)
            {
                humanoid.m_defaultItems = System.Array.Empty<GameObject>();
                humanoid.m_randomWeapon = System.Array.Empty<GameObject>();
                humanoid.m_randomArmor = System.Array.Empty<GameObject>();
                humanoid.m_randomShield = System.Array.Empty<GameObject>();
                humanoid.m_randomSets = System.Array.Empty<Humanoid.ItemSet>();
                humanoid.m_randomItems = System.Array.Empty<Humanoid.RandomItem>();
            }

            // Character is not null-checked. A clone without one throws here, and CreateAll's
            // catch logs it.
            var character = prefab.GetComponent<Character>();
            character.m_name = "Hufsa";
            character.m_faction = Character.Faction.Boss;
            character.m_health = 100000f;
            character.m_turnSpeed = 60f;
            character.m_acceleration = 0.6f;
            character.m_staggerDamageFactor = 0f;
            character.m_tolerateWater = true;

            // All ten listed damage types are set to Immune, so the 100000 health above is not
            // reduced by any of these.
            character.m_damageModifiers = new HitData.DamageModifiers
            {
                m_blunt = HitData.DamageModifier.Immune,
                m_slash = HitData.DamageModifier.Immune,
                m_pierce = HitData.DamageModifier.Immune,
                m_chop = HitData.DamageModifier.Immune,
                m_pickaxe = HitData.DamageModifier.Immune,
                m_fire = HitData.DamageModifier.Immune,
                m_frost = HitData.DamageModifier.Immune,
                m_lightning = HitData.DamageModifier.Immune,
                m_poison = HitData.DamageModifier.Immune,
                m_spirit = HitData.DamageModifier.Immune
            };

            // The capsule spans from y = 0 up to this height: its centre is 2.8175 / 2 = 1.40875
            // and its radius is 1.1. The eye sits at 2.5645, about 0.25 below the top.
            float height = 2.8175f;
            if (character.m_eye)
                character.m_eye.localPosition = new Vector3(0f, 2.5645f, 0.5f);

            var capsule = prefab.GetComponent<CapsuleCollider>();
            if (capsule)
            {
                capsule.radius = 1.1f;
                capsule.height = height;
                capsule.center = new Vector3(0f, height / 2f, 0f);
            }

            // A 150 m view and hearing range, with water and fire avoidance turned off, applied
            // only if the clone has an AI component.
            var ai = prefab.GetComponent<BaseAI>();
            if (ai)
            {
                ai.m_viewRange = 150f;
                ai.m_hearRange = 150f;
                ai.m_avoidWater = false;
                ai.m_avoidFire = false;
                ai.m_afraidOfFire = false;
            }

            // Non-persistent, so spawned instances are not saved with the world's zone data.
            prefab.GetComponent<ZNetView>().m_persistent = false;

            BuildVisual(prefab.transform);

            // IsHunter marks this prefab apart from the watcher, whose HufsaEntity keeps its
            // default.
            var he = prefab.AddComponent<HufsaEntity>();
            he.IsHunter = true;
            prefab.AddComponent<HufsaArms>();
            prefab.AddComponent<HunterBehaviour>();
            prefab.AddComponent<HufsaTrail>();
            prefab.AddComponent<HufsaSounds>();

            CreatureManager.Instance.AddCreature(new CustomCreature(prefab, false));
        }

        private static void CreateWatcher()
        {
            // The empty prefab comes with a mesh renderer, mesh filter and collider. They are
            // removed so that only the built visual shows and nothing collides.
            var prefab = PrefabManager.Instance.CreateEmptyPrefab(WatcherName, true);
            DestroyIfPresent<MeshRenderer>(prefab);
            DestroyIfPresent<MeshFilter>(prefab);
            foreach (var col in prefab.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(col);

            var zn = prefab.GetComponent<ZNetView>();
            zn.m_persistent = false;
            zn.m_distant = true;

            // Position and rotation are synced through the network view, so every peer sees the
            // watcher where its owner moves it.
            var sync = prefab.AddComponent<ZSyncTransform>();
            sync.m_syncPosition = true;
            sync.m_syncRotation = true;

            BuildVisual(prefab.transform, watcher: true);
            prefab.AddComponent<HufsaEntity>();
            prefab.AddComponent<HufsaArms>();
            prefab.AddComponent<WatcherBehaviour>();
            prefab.AddComponent<WatcherSounds>();
            // The watcher is registered as a plain prefab, not a creature. It has no Character, AI
            // or health.
            PrefabManager.Instance.AddPrefab(prefab);
        }

        /// <summary>
        /// DestroyImmediate removes the components at once, while the prefab is still being built.
        /// The true argument also reaches inactive children.
        /// </summary>
        private static void DestroyIfPresent<T>(GameObject go) where T : Component
        {
            foreach (var comp in go.GetComponentsInChildren<T>(true)) UnityEngine.Object.DestroyImmediate(comp);
        }

        // Snowman visual: rounded body mesh, eyeballs with pupils, a nose and a
        // row of teeth, arms, snow and a silhouette glow, all under one pivot.
        private static void BuildVisual(Transform parent, bool watcher = false)
        {
            // Every visual part goes under this one named child, and SetParent with
            // worldPositionStays false keeps the local coordinates given below.
            var pivot = new GameObject(VisualName).transform;
            pivot.SetParent(parent, false);

            // Heights on the body are stretched by this factor.
            float s = HufsaModel.Height;
            var body = new GameObject(BodyName);
            body.transform.SetParent(pivot, false);
            body.AddComponent<MeshFilter>().sharedMesh = bodyMesh;
            body.AddComponent<MeshRenderer>().sharedMaterial = bodyMaterial;

            // Eyeballs set into the face, pupils sunk into their front.
            foreach (float side in new[] { -1f, 1f })
            {
                // Eye heights come from the model in unstretched units and are multiplied by s
                // only when placed.
                float eyeY = HufsaModel.EyeHeight;
                float eX = HufsaModel.EyeSpacing * side;
                float eyeR = 0.0767f;
                // The eye centre sits 0.4 of a radius behind the face surface, so 0.6 of the
                // sphere sticks out. With r = 0.0767 that is 0.0307 behind the surface and 0.046
                // in front. The scale is 2r because Unity's sphere primitive has a diameter of 1.
                float eZ = HufsaModel.SurfaceZ(eyeY, eX) - eyeR * 0.4f;
                Primitive(PrimitiveType.Sphere, "Eye", pivot,
                    new Vector3(eX, eyeY * s, eZ), Vector3.one * 2f * eyeR, whiteMaterial);
                float pupilR = 0.0166144f;
                // n is the pupil's vertical offset on the eyeball, capped at 80% of the room left
                // between the eye and pupil radii.
                float n = HufsaModel.PupilLook * Mathf.Max(eyeR - pupilR, 0f) * 0.8f;
                // The z value puts the pupil centre on the eyeball surface at height n, via
                // sqrt(r² − n²), then sinks it by half its radius. With n = 0 that is eZ + 0.0767
                // − 0.0083. The Max guards against a negative square root.
                Primitive(PrimitiveType.Sphere, PupilName, pivot,
                    new Vector3(eX, eyeY * s + n,
                        eZ + Mathf.Sqrt(Mathf.Max(eyeR * eyeR - n * n, 0f)) - pupilR * 0.5f),
                    Vector3.one * 2f * pupilR, pupilMaterial);
            }

            float noseY = HufsaModel.NoseHeight;
            // The nose is sunk into the face by its own bump plus a little,
            // and lengthened by the same amount.
            float noseSink = HufsaModel.SurfaceZ(noseY, 0f) - HufsaModel.SurfaceZ(noseY, 0.325f) + 0.02f;
            var nose = new GameObject(NoseName);
            nose.transform.SetParent(pivot, false);
            nose.transform.localPosition = new Vector3(0f, noseY * s, HufsaModel.SurfaceZ(noseY, 0f) - noseSink);
            nose.transform.localScale = new Vector3(HufsaModel.NoseWidth, HufsaModel.NoseTall, HufsaModel.NoseLength + noseSink);
            // A negative rotation about X tips the nose's forward end upward by NoseTilt degrees.
            nose.transform.localRotation = Quaternion.Euler(-HufsaModel.NoseTilt, 0f, 0f);
            nose.AddComponent<MeshFilter>().sharedMesh = noseMesh;
            nose.AddComponent<MeshRenderer>().sharedMaterial = bodyMaterial;

            // Teeth along the mouth, each placed radially on the surface and
            // turned to face outwards.
            for (int i = 0; i < HufsaModel.Teeth; i++)
            {
                // Teeth spread evenly across the mouth from −GrinWidth to +GrinWidth degrees. With
                // 5 teeth the lerp fractions are 0, 0.25, 0.5, 0.75 and 1.
                float t = Mathf.Lerp(-HufsaModel.GrinWidth, HufsaModel.GrinWidth, i / (HufsaModel.Teeth - 1f)); // degrees across the mouth
                float tx = t / HufsaModel.GrinWidth;
                // tx runs from −1 to 1, so the centre tooth sits at GrinHeight·s and the two end
                // teeth sit GrinCurve higher.
                float hy = HufsaModel.GrinHeight * s + HufsaModel.GrinCurve * tx * tx; // mouth corners curve up
                float rr = Mathf.Sin(t * Mathf.Deg2Rad) * HufsaModel.RadiusAt(HufsaModel.GrinHeight);
                // x is the sine of the angle times the body radius at grin height. z sits 0.004 in
                // front of the surface there, so the teeth do not sink into the body.
                Vector3 tp = new Vector3(rr, hy, HufsaModel.SurfaceZ(HufsaModel.GrinHeight, rr) + 0.004f);
                var tooth = Primitive(PrimitiveType.Cube, ToothName, pivot,
                    tp, new Vector3(0.035f, 0.05f, 0.022f) * HufsaModel.ToothSize, whiteMaterial);
                // Yawing each tooth by its own angle makes it face outward along the curved face.
                tooth.localRotation = Quaternion.Euler(0f, t, 0f);
            }

            AddArms(pivot);
            AddSnow(pivot);

            // A hull slightly larger than her, carrying the silhouette glow.
            var glow = new GameObject("SilhouetteGlow");
            // The glow hull neither casts nor receives shadows, so it does not darken the body it
            // surrounds.
            glow.transform.SetParent(pivot, false);
            glow.AddComponent<MeshFilter>().sharedMesh = HufsaModel.BuildGlowShellMesh();
            var mr = glow.AddComponent<MeshRenderer>();
            mr.sharedMaterial = glowMaterial;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            glow.AddComponent<SilhouetteGlow>();

            // Only the hunter gets the ground mist. The watcher shares everything else in its
            // visual.
            if (!watcher) AddMist(pivot);
        }

        // One pivot hierarchy per arm rig, carrying the arm mesh, its glow
        // hull and the fingers.
        private static void AddArms(Transform visual)
        {
            // Arms are filled by HufsaModel.BuildArms during CreateMaterials. If they are null,
            // the visual is built armless.
            if (HufsaModel.Arms == null) return;
            for (int i = 0; i < HufsaModel.Arms.Length; i++)
            {
                HufsaModel.ArmRig arm = HufsaModel.Arms[i];

                // The pivot carries the shoulder position and Axis carries the arm's orientation.
                // Twist and Reach are left at identity here.
                var pivot = Child(ArmPivotName + i, visual);
                pivot.localPosition = arm.Shoulder;

                // Axis orients the arm; Twist and Reach sit beneath it and
                // hold the arm, its glow and the fingers.
                var axis = Child(ArmAxisName, pivot);
                axis.localRotation = arm.Axis;

                var reach = Child(ArmReachName, Child(ArmTwistName, axis));

                var limb = Child(ArmName, reach);
                limb.gameObject.AddComponent<MeshFilter>().sharedMesh = arm.Mesh;
                limb.gameObject.AddComponent<MeshRenderer>().sharedMaterial = bodyMaterial;

                // The same glow hull as her body, built from the arm mesh.
                var limbGlow = Child(ArmGlowName, reach);
                // Each arm gets its own glow shell mesh, built from that arm's mesh, rather than
                // sharing the body's hull.
                limbGlow.gameObject.AddComponent<MeshFilter>().sharedMesh = HufsaModel.BuildShellMesh(arm.Mesh);
                var limbGlowRenderer = limbGlow.gameObject.AddComponent<MeshRenderer>();
                limbGlowRenderer.sharedMaterial = glowMaterial;
                limbGlowRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                limbGlowRenderer.receiveShadows = false;
                var limbSilhouette = limbGlow.gameObject.AddComponent<SilhouetteGlow>();
                limbSilhouette.FollowsBody = false;
                limbSilhouette.VertexFade = arm.GlowFade;

                // There is one child per entry in arm.Fingers, named Finger0, Finger1 and so on,
                // all at Reach's origin and sharing one mesh and the darker finger material.
                for (int f = 0; f < arm.Fingers.Length; f++)
                {
                    var finger = Child(FingerName + f, reach);
                    finger.gameObject.AddComponent<MeshFilter>().sharedMesh = HufsaModel.FingerMesh;
                    finger.gameObject.AddComponent<MeshRenderer>()
                        .sharedMaterial = fingerMaterial;
                }
            }
        }

        /// <summary>
        /// Creates an empty GameObject under the parent, keeping local coordinates.
        /// </summary>
        private static Transform Child(string name, Transform parent)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            return t;
        }

        /// <summary>
        /// Builds a Unity primitive with its collider removed immediately, so face parts never
        /// collide. Shadow casting is turned off, and receiving shadows is left as the default.
        /// </summary>
        private static Transform Primitive(PrimitiveType type, string name, Transform parent,
            Vector3 pos, Vector3 scale, Material material)
        {
            var go = GameObject.CreatePrimitive(type);
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        // Frost specks drifting down around her.
        private static void AddSnow(Transform parent)
        {
            var go = new GameObject("FrostSnow");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 2f, 0f);

            var ps = go.AddComponent<ParticleSystem>();
            // Stopping and clearing the new system first lets its main module be changed: Unity
            // rejects a duration change while a system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.duration = 5f;
            main.startLifetime = 5f;
            main.startSpeed = 0.2f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.1f);
            main.startColor = new Color(1f, 1f, 1f, 0.8f);
            main.gravityModifier = 0.03f;
            main.maxParticles = 400;
            // World simulation space leaves emitted specks behind as she moves instead of dragging
            // them along. At 40 per second for 5 seconds about 200 are alive at once, under the
            // 400 cap, within a 7 m sphere centred 2 m up.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = true;
            // Light (0.03) but not weightless: they should settle like snow.
            var emission = ps.emission;
            emission.rateOverTime = 40f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 7f;

            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = particleMaterial;
        }

        // Low pale mist drifting around her feet.
        private static void AddMist(Transform parent)
        {
            var go = new GameObject("FrostMist");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0.3f, 0f);
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f); // emitter circle lies flat on the ground

            var ps = go.AddComponent<ParticleSystem>();
            // Stopped before configuring, for the same reason as the snow emitter.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.duration = 7f;
            main.startLifetime = 7f;
            main.startSpeed = 0.1f;
            main.startSize = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
            main.startColor = new Color(0.85f, 0.9f, 1f, 0.12f);
            main.maxParticles = 60;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = true;
            var emission = ps.emission;
            // At 6 per second for 7 seconds about 42 puffs are alive, under the 60 cap.
            emission.rateOverTime = 6f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 3.5f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha fades from 0 up to full at 40% of life and back to 0, multiplied by the faint
            // 0.12 start alpha.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.4f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = particleMaterial;
        }

        private static void CreateMaterials()
        {
            // The meshes, and the arms that AddArms reads, are built here so every prefab built
            // afterwards can share them.
            bodyMesh = HufsaModel.BuildBodyMesh();
            noseMesh = HufsaModel.BuildNoseMesh();
            HufsaModel.BuildArms();

            // Prefer the creature shader; otherwise borrow the shader of a
            // vanilla creature, and fall back on Standard.
            Shader litShader = Shader.Find("Custom/Creature");
            // The check at the top ends the loop as soon as any shader is found. Otherwise it
            // takes the shader from each candidate's first skinned renderer that has a material.
            foreach (string prefabName in new[] { "Wolf", "Greydwarf", "Troll", "Blob" })
            {
                if (litShader) break;
                GameObject source = PrefabManager.Instance.GetPrefab(prefabName);
                Renderer renderer = source ? source.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
                if (renderer && renderer.sharedMaterial) litShader = renderer.sharedMaterial.shader;
            }
            if (!litShader) litShader = Shader.Find("Standard");

            // Properties are only set where the shader has them.
            bodyMaterial = new Material(litShader) { name = "HufsaBody" };
            SetIfPresent(bodyMaterial, "_MainTex", HufsaModel.CloakTexture());
            SetIfPresent(bodyMaterial, "_BumpMap", null);
            // White lets the cloak texture show unchanged when the shader has a main texture.
            // Without one, the plain dark colour stands in.
            SetIfPresent(bodyMaterial, "_Color",
                bodyMaterial.HasProperty("_MainTex") ? Color.white
                    : new Color(0.04f, 0.017f, 0.055f));
            SetIfPresent(bodyMaterial, "_EmissionColor", Color.black);
            SetIfPresent(bodyMaterial, "_Glossiness", 0.1f);
            SetIfPresent(bodyMaterial, "_Metallic", 0f);

            // Copying the body material carries over its shader, texture and settings, so only the
            // colour differs.
            fingerMaterial = new Material(bodyMaterial) { name = "HufsaFingers" };
            // Without a texture, the colour is the cloak colour times 0.15 on every channel, alpha
            // included: roughly (0.006, 0.0026, 0.0083, 0.15).
            SetIfPresent(fingerMaterial, "_Color",
                bodyMaterial.HasProperty("_MainTex") ? new Color(0.15f, 0.15f, 0.15f)
                    : new Color(0.04f, 0.017f, 0.055f) * 0.15f); // darker than the cloak

            SpriteShader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");

            whiteMaterial = new Material(SpriteShader) { name = "HufsaWhite", color = new Color(0.92f, 0.94f, 1f) };
            pupilMaterial = new Material(SpriteShader) { name = "HufsaPupil", color = new Color(0.02f, 0.02f, 0.03f) };
            particleMaterial = new Material(SpriteShader)
            {
                name = "HufsaFrostParticle",
                mainTexture = SoftDot(64) // soft round dot: hard quads read as confetti
            };
            // The silhouette glow hull: unlit.
            glowMaterial = new Material(SpriteShader) { name = "HufsaSilhouetteGlow", color = Color.white };

            // The null-conditionals cover a shader lookup that found nothing.
            HufsaPlugin.Log.LogInfo("Hufsa shaders: body=" + litShader?.name + ", unlit=" + SpriteShader?.name);
        }

        /// <summary>
        /// Picks the setter by the boxed value's type: Color, then float, then texture. Anything
        /// else, including null as for _BumpMap, goes to SetTexture. A property the shader lacks is
        /// skipped without error.
        /// </summary>
        private static void SetIfPresent(Material m, string prop, object value)
        {
            if (!m.HasProperty(prop)) return;
            if (value is Color c) m.SetColor(prop, c);
            else if (value is float f) m.SetFloat(prop, f);
            else m.SetTexture(prop, value as Texture);
        }

        // Smoke and snow bursting out where she vanishes.
        public static void SpawnVanishPuff(Vector3 position, float scale)
        {
            // Returns without spawning anything if CreateMaterials has not yet produced the
            // particle material.
            if (!particleMaterial) return;
            var go = new GameObject("HufsaVanishPuff");
            // The burst starts 1.2 units up, scaled, and the object is destroyed after 3 s. The
            // longest particle lifetime, 2.4 s for snow, ends before that.
            go.transform.position = position + Vector3.up * 1.2f * scale;

            // Smoke has no gravity and grows to 2.2 times its size. Snow falls with gravity 0.35
            // and keeps its size.
            Burst(go, "Smoke", 45, new Vector2(1.2f, 2.6f), new Vector2(1.2f, 3.2f), new Vector2(1.2f, 2f),
                new Color(0.75f, 0.78f, 0.85f, 0.55f), 0f, 1.2f * scale, 2.2f);
            Burst(go, "Snow", 120, new Vector2(0.05f, 0.14f), new Vector2(2f, 6f), new Vector2(1.2f, 2.4f),
                new Color(1f, 1f, 1f, 0.9f), 0.35f, 0.9f * scale, 1f);

            UnityEngine.Object.Destroy(go, 3f);
        }

        /// <summary>
        /// Emits one burst of count particles at time 0, with continuous emission at 0 and the cap
        /// equal to count. Each range arrives as a Vector2 of min and max. The system is stopped
        /// before configuring and played only after every module is set.
        /// </summary>
        private static void Burst(GameObject parent, string name, int count, Vector2 size, Vector2 speed,
            Vector2 lifetime, Color color, float gravity, float radius, float growTo)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime.x, lifetime.y);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed.x, speed.y);
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            main.startColor = color;
            main.gravityModifier = gravity;
            main.maxParticles = count;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            var drag = ps.limitVelocityOverLifetime;
            drag.enabled = true;
            // The drag comes from the velocity-limit module.
            drag.drag = 2.5f;      // fast at first, then slowing
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.7f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var sizeOverLifetime = ps.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // Each particle's start size is multiplied along its life by a straight line from 1 to
            // growTo.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, growTo));
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = particleMaterial;
            ps.Play();
        }

        /// <summary>
        /// Builds a square white texture whose alpha falls off with distance from the centre,
        /// squared for a softer edge.
        /// </summary>
        private static Texture2D SoftDot(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };
            // For size 64 the centre is at 31.5, and d is the pixel's distance from it as a
            // fraction of 31.5.
            float c = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                // Near the centre d ≈ 0.02, giving alpha ≈ 0.96. Pixels at or beyond distance 1,
                // including the corners, clamp to 0.
                float a = Mathf.Clamp01(1f - d);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, a * a)); // white: particle colour tints
            }
            // Apply uploads the pixels. No mipmaps are made, and Clamp keeps the edges from
            // wrapping onto the opposite side.
            tex.Apply();
            return tex;
        }
    }
}
