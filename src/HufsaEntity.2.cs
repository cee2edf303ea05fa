/*
 * Decides from biome, night, weather and config lists whether a Watcher or Hunter figure may
 * appear, and drives each spawned figure over the network. The static helpers work out whether a
 * figure may appear, how far away it vanishes, and how open or obstructed the surroundings are.
 * Each instance reads flags from its shared ZDO in Update, so every client plays the same shrink
 * or fade exit, and only the owning peer destroys the object once that exit finishes. A watcher
 * that the local player looks at long enough records a sighting in HufsaDread. It then either
 * spawns a hunter prefab or schedules a silent fade, sending an RPC to the owner when this client
 * does not own it. HufsaHuntState writes the local player's refuge and unreachable state into the
 * player's ZDO, so any peer can call IsHuntable.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hufsa
{
    /// <summary>
    /// One component serves both roles, and IsHunter must already hold its value when Awake runs,
    /// because Awake registers the two RPCs only for watchers.
    /// </summary>
    internal class HufsaEntity : MonoBehaviour
    {
        public bool IsHunter;
        /// <summary>
        /// ZDO flag. Once any client sees it true, Update starts the puff, sound and shrink there,
        /// and the owner destroys the object when vanishTime reaches VanishDuration.
        /// </summary>
        private const string VanishKey = "hufsa_vanish";
        /// <summary>
        /// ZDO flag written by MarkForced and read back through Forced on any client.
        /// </summary>
        private const string ForcedKey = "hufsa_forced";
        /// <summary>
        /// The shrink reaches zero scale at ShrinkDuration, so the object waits 0.65 s at zero
        /// scale before the owner destroys it at VanishDuration.
        /// </summary>
        private const float VanishDuration = 1f;
        private const float ShrinkDuration = 0.35f;

        /// <summary>
        /// Stays -1 for hunters and when no HufsaDread existed at Start. Otherwise it holds the
        /// dread count at that moment.
        /// </summary>
        public int DreadAtArrival { get; private set; } = -1;

        /// <summary>
        /// Every live HufsaEntity on this client: added in Awake, removed in OnDestroy, and scanned
        /// by AnyHunterWithin and AnyHunterLoaded.
        /// </summary>
        internal static readonly List<HufsaEntity> Instances = new List<HufsaEntity>();

        /// <summary>
        /// Both timers stay at -1 until their exit path starts, so this is true once either the
        /// vanish or the fade has begun.
        /// </summary>
        public bool Vanishing { get { return vanishTime >= 0f || fadeTime >= 0f; } }
        public bool Forced { get { return NView && NView.IsValid() && NView.GetZDO().GetBool(ForcedKey, false); } }
        internal ZNetView NView;
        private Transform visual;
        private Vector3 visualBasePos;
        private Vector3 visualBaseScale;
        private ParticleSystem[] particles;
        private Renderer noseRenderer;
        private RevealFader noseFader;
        private RevealFader armFader;
        private RevealFader fingerFader;
        private HufsaArms arms;
        private Mesh bodyMesh;
        private Vector3[] hemWork;
        /// <summary>
        /// -1 means not vanishing. Otherwise it counts the seconds since the VanishKey flag was
        /// first seen.
        /// </summary>
        private float vanishTime = -1f;
        /// <summary>
        /// Smoothed sway weight from 0 to 1. UpdateHem only targets 1 for a hunter moving between
        /// 0.3 and 20 m/s that is not vanishing.
        /// </summary>
        private float motion;
        /// <summary>
        /// True when the last mesh write differed from the rest pose, either through sway or
        /// through slope conforming. UpdateHem and MovingBodyVertices rely on it.
        /// </summary>
        private bool hemDirty;
        private Vector3 lastPos;
        private ParticleSystem snowfall;
        /// <summary>
        /// Countdown in seconds. UpdateBiome resets it to 1, so the biome is re-read about once per
        /// second.
        /// </summary>
        private float biomeCheck;
        private readonly List<Material> pupilMats = new List<Material>();
        private readonly List<Material> toothMats = new List<Material>();
        private readonly List<Renderer> toothRenderers = new List<Renderer>();
        private const string FadeKey = "hufsa_fade";
        private const float FadeDuration = 0.5f;
        /// <summary>
        /// -1 means no fade. Otherwise it counts the seconds since BeginFade.
        /// </summary>
        private float fadeTime = -1f;
        /// <summary>
        /// Drops linearly from 1 to 0 over FadeDuration once the fade starts.
        /// </summary>
        public float FadeAlpha { get; private set; } = 1f;
        private readonly List<Material> fadeMats = new List<Material>();
        /// <summary>
        /// Parallel to fadeMats: index i holds the starting alpha of fadeMats[i].
        /// </summary>
        private readonly List<float> fadeBaseAlpha = new List<float>();
        /// <summary>
        /// Seconds of accumulated looking. It rises at full rate while the player looks and falls
        /// at half rate otherwise, never below 0.
        /// </summary>
        private float spotTime;
        /// <summary>
        /// Once set, UpdateSighting returns early for good, so each watcher yields at most one
        /// sighting.
        /// </summary>
        private bool spotted;
        /// <summary>
        /// The Time.time at which UpdateFadeRequest asks for a silent fade, or -1 when none is
        /// pending.
        /// </summary>
        private float fadeRequestAt = -1f;
        private const string FadeOutRpc = "Hufsa_FadeOut";
        private const string BecomeHunterRpc = "Hufsa_BecomeHunter";

        public bool Mild { get; private set; }
        public float GlideSpeed { get; private set; }
        /// <summary>
        /// Null while the body mesh sits at its rest shape. Otherwise it is the same array last
        /// written to the mesh.
        /// </summary>
        public Vector3[] MovingBodyVertices { get { return hemDirty ? hemWork : null; } }
        public float FrostFactor
        {
            // In a mild biome this is the config value clamped to 0..1; elsewhere it is 1. Mild
            // itself is refreshed only by UpdateBiome.
            get { return Mild ? Mathf.Clamp01(HufsaConfig.MildFrostFactor.Value) : 1f; }
        }

        public static Heightmap.Biome BiomeAt(Vector3 pos)
        {
            // Before the world generator exists the biome reads as None, so every biome test below
            // compares against None.
            if (WorldGenerator.instance == null)
            {
                return Heightmap.Biome.None;
            }
            return WorldGenerator.instance.GetBiome(pos);
        }

        /// <summary>
        /// Never in the Ash Lands. Anywhere else it is true at night, and in daytime only in the
        /// Deep North when DeepNorthDaytime is on.
        /// </summary>
        public static bool IsHufsaTime(Vector3 pos)
        {
            Heightmap.Biome biome = BiomeAt(pos);
            if (biome == Heightmap.Biome.AshLands)
            {
                return false;
            }
            if (EnvMan.IsNight())
            {
                return true;
            }
            return HufsaConfig.DeepNorthDaytime.Value && biome == Heightmap.Biome.DeepNorth;
        }

        /// <summary>
        /// A lenient pre-check: a biome in WatcherBadWeatherBiomes passes whatever the weather is
        /// now. IsWatcherTime adds the weather test.
        /// </summary>
        public static bool WatcherMayAppear(Vector3 pos)
        {
            Heightmap.Biome biome = BiomeAt(pos);
            if (biome == Heightmap.Biome.AshLands)
            {
                return false;
            }
            return EnvMan.IsNight()
                || InList(HufsaConfig.WatcherDayBiomes.Value, biome)
                || InList(HufsaConfig.WatcherBadWeatherBiomes.Value, biome);
        }

        /// <summary>
        /// Example: in daytime, in a biome listed only under bad weather, the first check passes
        /// and the second fails, so the result is IsBadWeather.
        /// </summary>
        public static bool IsWatcherTime(Vector3 pos)
        {
            if (!WatcherMayAppear(pos))
            {
                return false;
            }
            if (EnvMan.IsNight() || InList(HufsaConfig.WatcherDayBiomes.Value, BiomeAt(pos)))
            {
                return true;
            }
            return IsBadWeather();
        }

        /// <summary>
        /// Returns an empty string when there is no EnvMan or no current environment, and
        /// IsBadWeather treats that as clear weather.
        /// </summary>
        public static string CurrentWeather()
        {
            if (!EnvMan.instance)
            {
                return "";
            }
            EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
            return env == null ? "" : env.m_name;
        }

        // Substring match so a new modded environment does not need adding
        // by name.
        public static bool IsBadWeather()
        {
            string env = CurrentWeather().ToLowerInvariant();
            if (env.Length == 0)
            {
                return false;
            }
            // Keywords are comma separated. Entries that are empty after trimming are skipped,
            // because Contains with an empty string is true for every environment.
            string[] words = HufsaConfig.BadWeatherKeywords.Value.Split(',');
            foreach (string w in words)
            {
                string word = w.Trim().ToLowerInvariant();
                if (word.Length > 0 && env.Contains(word))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsDenseBiome(Vector3 pos)
        {
            return InList(HufsaConfig.DenseBiomes.Value, BiomeAt(pos));
        }

        public static bool IsWoodedBiome(Vector3 pos)
        {
            return InList(HufsaConfig.WoodedBiomes.Value, BiomeAt(pos));
        }

        public static bool IsMildBiome(Vector3 pos)
        {
            return InList(HufsaConfig.MildBiomes.Value, BiomeAt(pos));
        }

        /// <summary>
        /// Compares trimmed, comma-separated names against the enum's name, ignoring case. "
        /// mistlands" matches Mistlands, but a partial name such as "mist" does not.
        /// </summary>
        private static bool InList(string list, Heightmap.Biome biome)
        {
            foreach (string part in list.Split(','))
            {
                if (string.Equals(part.Trim(), biome.ToString(), System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Mistlands always counts as low visibility. Elsewhere only daytime bad weather does, so
        /// at night this depends on the biome alone.
        /// </summary>
        public static bool LowVisibility(Vector3 pos)
        {
            return BiomeAt(pos) == Heightmap.Biome.Mistlands || (!EnvMan.IsNight() && IsBadWeather());
        }

        /// <summary>
        /// Built lazily on first use and shared by ObstaclesBetween and Openness.
        /// </summary>
        private static int obstacleMask = -1;
        private static readonly RaycastHit[] lineHits = new RaycastHit[32];
        private static readonly HashSet<Transform> lineRoots = new HashSet<Transform>();

        /// <summary>
        /// Counts distinct root transforms, so a building made of many colliders counts once. Only
        /// the first 32 hits fit the buffer, and points under 0.1 m apart give 0.
        /// </summary>
        public static int ObstaclesBetween(Vector3 a, Vector3 b)
        {
            if (obstacleMask < 0)
            {
                obstacleMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            }
            Vector3 d = b - a;
            float dist = d.magnitude;
            if (dist < 0.1f)
            {
                return 0;
            }
            // d / dist is the unit direction. The earlier 0.1 m check keeps dist well away from
            // zero here.
            int n = Physics.RaycastNonAlloc(a, d / dist, lineHits, dist, obstacleMask, QueryTriggerInteraction.Ignore);
            lineRoots.Clear();
            for (int i = 0; i < n; i++)
            {
                if (lineHits[i].collider)
                {
                    lineRoots.Add(lineHits[i].collider.transform.root);
                }
            }
            return lineRoots.Count;
        }

        /// <summary>
        /// The ray runs from the player's eye to 1.5 m above the watcher's feet. Zero obstacles
        /// give WatcherVanishDistance, four or more give WatcherVanishDense, and with settings of
        /// 60 and 20, two obstacles give 40. Low visibility then caps the result.
        /// </summary>
        public static float WatcherVanishDistance(Vector3 watcherPos, Vector3 playerEye)
        {
            int obstacles = ObstaclesBetween(playerEye, watcherPos + Vector3.up * 1.5f);
            float max = Mathf.Lerp(HufsaConfig.WatcherVanishDistance.Value,
                HufsaConfig.WatcherVanishDense.Value, Mathf.Clamp01(obstacles / 4f));
            if (LowVisibility(watcherPos))
            {
                max = Mathf.Min(max, HufsaConfig.LowVisibilityVanishDistance.Value);
            }
            return max;
        }

        // 1 in the open, 0 at the centre of a forest.
        private static readonly Collider[] openHits = new Collider[256];
        private static readonly HashSet<TreeBase> openTrees = new HashSet<TreeBase>();

        /// <summary>
        /// Counts distinct TreeBase parents among colliders within 30 m. No trees gives 1, four
        /// trees give 0.5, and eight or more give 0. The 256-entry buffer limits how many colliders
        /// are seen.
        /// </summary>
        public static float Openness(Vector3 pos)
        {
            if (obstacleMask < 0)
            {
                obstacleMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            }
            int n = Physics.OverlapSphereNonAlloc(pos, 30f, openHits, obstacleMask, QueryTriggerInteraction.Ignore);
            openTrees.Clear();
            for (int i = 0; i < n; i++)
            {
                TreeBase t = openHits[i] ? openHits[i].GetComponentInParent<TreeBase>() : null;
                if (t) { openTrees.Add(t); }
            }
            return 1f - Mathf.Clamp01(openTrees.Count / 8f);
        }

        /// <summary>
        /// A variant that ignores obstacles: under low visibility it returns the low-visibility
        /// distance outright instead of taking the smaller of the two.
        /// </summary>
        public static float WatcherVanishDistanceAt(Vector3 pos)
        {
            return LowVisibility(pos)
                ? HufsaConfig.LowVisibilityVanishDistance.Value
                : HufsaConfig.WatcherVanishDistance.Value;
        }

        /// <summary>
        /// Compares squared distances, and exactly at the radius does not count. Hunters that are
        /// vanishing or fading are ignored, as they are in AnyHunterLoaded.
        /// </summary>
        public static bool AnyHunterWithin(Vector3 pos, float radius)
        {
            foreach (HufsaEntity e in Instances)
            {
                if (e.IsHunter && !e.Vanishing && (e.transform.position - pos).sqrMagnitude < radius * radius)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool AnyHunterLoaded()
        {
            foreach (HufsaEntity e in Instances)
            {
                if (e.IsHunter && !e.Vanishing)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Skips missing and dead players. When none are left it returns null, and distance stays
        /// at float.MaxValue.
        /// </summary>
        public static Player FindNearestPlayer(Vector3 pos, out float distance)
        {
            Player result = null;
            distance = float.MaxValue;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (!p || p.IsDead()) { continue; }
                float d = Vector3.Distance(p.transform.position, pos);
                if (d < distance)
                {
                    distance = d;
                    result = p;
                }
            }
            return result;
        }

        public void MarkForced()
        {
            if (NView && NView.IsValid())
            {
                NView.GetZDO().Set(ForcedKey, true);
            }
        }

        /// <summary>
        /// Accessing r.material and mf.mesh gives this object its own copies, which OnDestroy
        /// destroys. Only direct children of HufsaVisual are matched by name. hemWork is sized to
        /// match HufsaModel.BodyRest.
        /// </summary>
        private void Awake()
        {
            NView = GetComponent<ZNetView>();
            visual = transform.Find("HufsaVisual");
            if (visual)
            {
                visualBasePos = visual.localPosition;
                visualBaseScale = visual.localScale;
                foreach (Transform child in visual)
                {
                    Renderer r = child.GetComponent<Renderer>();
                    if (!r)
                    {
                        continue;
                    }
                    if (child.name == "Pupil")
                    {
                        pupilMats.Add(r.material);
                    }
                    else if (child.name == "Tooth")
                    {
                        toothMats.Add(r.material);
                        toothRenderers.Add(r);
                    }
                    else if (child.name == "Nose")
                    {
                        noseRenderer = r;
                    }
                }
                if (HufsaModel.BodyRest != null)
                {
                    MeshFilter mf = visual.Find("Body")?.GetComponent<MeshFilter>();
                    if (mf)
                    {
                        bodyMesh = mf.mesh;
                        hemWork = new Vector3[HufsaModel.BodyRest.Length];
                    }
                }
            }
            particles = GetComponentsInChildren<ParticleSystem>();
            foreach (ParticleSystem p in particles)
            {
                if (p.name == "FrostSnow")
                {
                    snowfall = p;
                }
            }
            // Only watchers register these. Both handlers act only on the owner, the peer that
            // destroys the object or writes its ZDO.
            if (NView && !IsHunter)
            {
                // Sent by a non-owning client that has just spawned a hunter from this watcher, so
                // the owner removes the watcher.
                NView.Register(BecomeHunterRpc, delegate (long sender)
                {
                    if (NView.IsValid() && NView.IsOwner())
                    {
                        ZNetScene.instance.Destroy(gameObject);
                    }
                });
                NView.Register(FadeOutRpc, delegate (long sender)
                {
                    if (NView.IsValid() && NView.IsOwner())
                    {
                        VanishSilently();
                    }
                });
            }
            // Starting lastPos at the spawn point means the first UpdateHem measures zero
            // movement.
            lastPos = transform.position;
            Instances.Add(this);
        }

        /// <summary>
        /// Start runs after every Awake, so the HufsaArms renderer lists exist when the faders are
        /// built. The one UpdateReveal call sets the reveal alphas before the first frame. The
        /// hunter warning shows only to a local player within WarningDistance, and not if the
        /// hunter is already vanishing.
        /// </summary>
        private void Start()
        {
            if (!IsHunter && HufsaDread.Instance)
            {
                DreadAtArrival = HufsaDread.Instance.Count;
            }
            if (noseRenderer)
            {
                noseFader = new RevealFader(new List<Renderer> { noseRenderer });
            }
            arms = GetComponent<HufsaArms>();
            if (arms)
            {
                armFader = new RevealFader(arms.ArmRenderers);
                fingerFader = new RevealFader(arms.FingerRenderers);
            }
            UpdateReveal();
            if (IsHunter && Player.m_localPlayer && MessageHud.instance)
            {
                if (NView && NView.IsValid() && NView.GetZDO().GetBool(VanishKey, false))
                {
                    return;
                }
                if (Vector3.Distance(Player.m_localPlayer.transform.position, transform.position)
                    > HufsaConfig.WarningDistance.Value)
                {
                    return;
                }
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    "<color=#E0301E>Someone is hunting you!</color>");
            }
        }

        /// <summary>
        /// Destroys the material and mesh copies made in Awake and BeginFade. The faders release
        /// their own resources.
        /// </summary>
        private void OnDestroy()
        {
            Instances.Remove(this);
            foreach (Material m in pupilMats)
            {
                if (m)
                {
                    Destroy(m);
                }
            }
            foreach (Material m in toothMats)
            {
                if (m)
                {
                    Destroy(m);
                }
            }
            foreach (Material m in fadeMats)
            {
                if (m)
                {
                    Destroy(m);
                }
            }
            noseFader?.Destroy();
            armFader?.Destroy();
            fingerFader?.Destroy();
            if (bodyMesh)
            {
                Destroy(bodyMesh);
            }
        }

        /// <summary>
        /// Only the owner writes the flag. Each client then sees it in Update and plays the puff,
        /// sound and shrink itself.
        /// </summary>
        public void Vanish()
        {
            if (!NView || !NView.IsValid() || !NView.IsOwner())
            {
                return;
            }
            NView.GetZDO().Set(VanishKey, true);
        }

        /// <summary>
        /// The owner-only counterpart for the fade path. It sets FadeKey, which Update turns into
        /// BeginFade on every client.
        /// </summary>
        public void VanishSilently()
        {
            if (!NView || !NView.IsValid() || !NView.IsOwner())
            {
                return;
            }
            NView.GetZDO().Set(FadeKey, true);
        }

        /// <summary>
        /// Stops all particle emission. Every visual renderer except particle and SilhouetteGlow
        /// renderers then has its alpha recorded. When the sprite shader is loaded and differs from
        /// the renderer's shader, the material is first swapped for a sprite-shader copy that keeps
        /// its texture and colour.
        /// </summary>
        private void BeginFade()
        {
            fadeTime = 0f;
            HufsaSoundBank.PlayDespawn(transform.position);
            foreach (ParticleSystem p in particles)
            {
                ParticleSystem.EmissionModule em = p.emission;
                em.enabled = false;
            }
            if (!visual)
            {
                return;
            }
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || r.GetComponent<SilhouetteGlow>())
                {
                    continue;
                }
                Material m = r.material;
                if (m.shader != HufsaPrefabs.SpriteShader && HufsaPrefabs.SpriteShader)
                {
                    Material s = new Material(HufsaPrefabs.SpriteShader);
                    s.mainTexture = m.HasProperty("_MainTex") ? m.mainTexture : null;
                    s.color = m.HasProperty("_Color") ? m.color : Color.white;
                    // The replaced material is taken out of the pupil and tooth lists before it is
                    // destroyed, so UpdateReveal and OnDestroy never touch it again.
                    pupilMats.Remove(m);
                    toothMats.Remove(m);
                    Destroy(m);
                    r.material = s;
                    m = s;
                }
                fadeMats.Add(m);
                fadeBaseAlpha.Add(m.color.a);
            }
        }

        /// <summary>
        /// Alpha is the recorded base times FadeAlpha: at 0.25 s a base of 1 becomes 0.5. The owner
        /// destroys the object 0.1 s after alpha reaches 0.
        /// </summary>
        private void UpdateFade()
        {
            if (fadeTime < 0f)
            {
                return;
            }
            fadeTime += Time.deltaTime;
            FadeAlpha = 1f - Mathf.Clamp01(fadeTime / FadeDuration);
            for (int i = 0; i < fadeMats.Count; i++)
            {
                if (!fadeMats[i])
                {
                    continue;
                }
                Color c = fadeMats[i].color;
                c.a = fadeBaseAlpha[i] * FadeAlpha;
                fadeMats[i].color = c;
            }
            if (fadeTime >= FadeDuration + 0.1f && NView.IsOwner())
            {
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Order matters here. The vanish flag is read before the fade flag, so a fade never starts
        /// once a vanish has begun. Destruction is checked last, after every other update has run
        /// this frame.
        /// </summary>
        private void Update()
        {
            if (!NView || !NView.IsValid())
            {
                return;
            }
            if (vanishTime < 0f && NView.GetZDO().GetBool(VanishKey, false))
            {
                vanishTime = 0f;
                foreach (ParticleSystem p in particles)
                {
                    ParticleSystem.EmissionModule em = p.emission;
                    em.enabled = false;
                }
                HufsaPrefabs.SpawnVanishPuff(transform.position, visualBaseScale.x);
                HufsaSoundBank.PlayDespawn(transform.position);
            }
            if (vanishTime >= 0f && visual)
            {
                vanishTime += Time.deltaTime;
                // The shrink is quadratic. At 0.175 s, t is 0.5, so scale is 0.75 and the visual
                // rises 0.25 × 1.2 × its base height scale, which offsets the shrink toward its
                // top.
                float t = Mathf.Clamp01(vanishTime / ShrinkDuration);
                float scale = 1f - t * t;
                visual.localPosition = visualBasePos
                    + new Vector3(0f, (1f - scale) * 1.2f * visualBaseScale.y, 0f);
                visual.localScale = visualBaseScale * scale;
            }
            if (fadeTime < 0f && vanishTime < 0f && NView.GetZDO().GetBool(FadeKey, false))
            {
                BeginFade();
            }
            UpdateBiome();
            UpdateHem();
            UpdateReveal();
            UpdateSighting();
            UpdateFadeRequest();
            UpdateFade();
            if (vanishTime >= VanishDuration && NView.IsOwner())
            {
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Unlike obstacleMask, this mask also includes terrain and vehicle, so hills and ships
        /// block a sighting.
        /// </summary>
        private static int sightMask = -1;

        /// <summary>
        /// True while the game camera is in free-fly. Sighting pauses, and watchers face the camera
        /// instead of the player.
        /// </summary>
        public static bool PhotoHold
        {
            get { return GameCamera.InFreeFly(); }
        }

        /// <summary>
        /// Counts as looking only if the point 1.6 m up is in front of the camera, inside the
        /// central horizontal band and the full screen height, within SightRange, and a linecast to
        /// 0.7 m above that point is clear. Example with SightSeconds of 2: looking for 1.5 s and
        /// then away for 1 s leaves 1.0 s, so one more second of looking is needed.
        /// </summary>
        private void UpdateSighting()
        {
            if (IsHunter || spotted || Vanishing || !HufsaDread.Instance || PhotoHold)
            {
                return;
            }
            Player me = Player.m_localPlayer;
            Camera cam = GameCamera.instance
                ? GameCamera.instance.GetComponent<Camera>()
                : Camera.main;
            if (!me || me.IsDead() || !cam)
            {
                return;
            }
            if (sightMask < 0)
            {
                sightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }
            Vector3 target = transform.position + Vector3.up * 1.6f;
            Vector3 toTarget = target - cam.transform.position;
            Vector3 vp = cam.WorldToViewportPoint(target);
            // A width of 0.4 gives a half width of 0.2, so vp.x must lie between 0.3 and 0.7.
            float half = Mathf.Clamp01(HufsaConfig.SightScreenWidth.Value) / 2f;
            bool looking = vp.z > 0f
                && Mathf.Abs(vp.x - 0.5f) <= half
                && vp.y >= 0f && vp.y <= 1f
                && toTarget.magnitude < HufsaConfig.SightRange.Value
                && !Physics.Linecast(cam.transform.position, target + Vector3.up * 0.7f, sightMask, QueryTriggerInteraction.Ignore);
            spotTime = looking ? spotTime + Time.deltaTime : Mathf.Max(0f, spotTime - Time.deltaTime * 0.5f);
            if (spotTime < HufsaConfig.SightSeconds.Value)
            {
                return;
            }
            spotted = true;
            HufsaDread.Instance.AddSighting();
            HufsaDebug.OnSpotted(HufsaDread.Instance.Count);
            // A hunt needs enough sightings, the hunter enabled, a hunting window or test mode, a
            // huntable player, and no other active hunter loaded. If any is missing, a fade is
            // scheduled instead when SpottedFadeSeconds is positive.
            bool windowOk = IsHufsaTime(transform.position) || HufsaDebug.TestMode;
            bool hunt = HufsaDread.Instance.Count >= HufsaConfig.SightingsForHunt.Value
                && HufsaConfig.HunterEnabled.Value && windowOk && HufsaHuntState.IsHuntable(me) && !AnyHunterLoaded();
            if (hunt)
            {
                BecomeHunter(me);
            }
            else if (HufsaConfig.SpottedFadeSeconds.Value > 0f)
            {
                fadeRequestAt = Time.time + HufsaConfig.SpottedFadeSeconds.Value;
            }
        }

        /// <summary>
        /// A one-shot request. The owner writes the fade flag directly; any other client asks the
        /// owner through FadeOutRpc.
        /// </summary>
        private void UpdateFadeRequest()
        {
            if (fadeRequestAt < 0f || Time.time < fadeRequestAt)
            {
                return;
            }
            fadeRequestAt = -1f;
            if (Vanishing || !NView || !NView.IsValid())
            {
                return;
            }
            if (NView.IsOwner())
            {
                VanishSilently();
                return;
            }
            NView.InvokeRPC(FadeOutRpc);
        }

        /// <summary>
        /// Spawns the hunter locally at the watcher's spot, turned toward the player on the
        /// horizontal plane, and sets its lunge flag. The watcher's visual is hidden here at once.
        /// The watcher object itself is removed by the owner, either directly or on request by RPC.
        /// </summary>
        private void BecomeHunter(Player me)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Hufsa_Hunter") : null;
            if (!prefab)
            {
                return;
            }
            Vector3 toPlayer = me.transform.position - transform.position;
            toPlayer.y = 0f;
            GameObject hunter = Instantiate(prefab, transform.position,
                toPlayer.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toPlayer) : transform.rotation);
            ZNetView hnv = hunter.GetComponent<ZNetView>();
            if (hnv && hnv.IsValid())
            {
                hnv.GetZDO().Set("hufsa_lunge", true);
            }
            if (HufsaDebug.TestMode)
            {
                hunter.GetComponent<HufsaEntity>()?.MarkForced();
            }
            HufsaDebug.OnHuntStarted();
            HufsaDread.Instance.ResetAfterHunt();
            HufsaPlugin.Log.LogInfo("The Watcher you kept seeing has started hunting you");
            if (visual)
            {
                visual.gameObject.SetActive(false);
            }
            if (NView.IsOwner())
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            else
            {
                NView.InvokeRPC(BecomeHunterRpc);
            }
        }

        /// <summary>
        /// Watchers only. Looking only at the horizontal direction turns the visual around the
        /// vertical axis. Within 0.1 m horizontally, the previous rotation is kept.
        /// </summary>
        private void LateUpdate()
        {
            if (IsHunter || !visual || !Player.m_localPlayer)
            {
                return;
            }
            Vector3 look = (PhotoHold && GameCamera.instance
                ? GameCamera.instance.transform.position
                : Player.m_localPlayer.transform.position) - transform.position;
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f)
            {
                visual.rotation = Quaternion.LookRotation(look);
            }
        }

        /// <summary>
        /// Snowfall is switched off in mild biomes. Emission is left untouched while vanishing, so
        /// the exit paths keep it off.
        /// </summary>
        private void UpdateBiome()
        {
            biomeCheck -= Time.deltaTime;
            if (biomeCheck > 0f)
            {
                return;
            }
            biomeCheck = 1f;
            Mild = IsMildBiome(transform.position);
            if (snowfall && !Vanishing)
            {
                ParticleSystem.EmissionModule e = snowfall.emission;
                e.enabled = !Mild;
            }
        }

        /// <summary>
        /// Uses horizontal speed only. Speeds of 20 m/s or more are treated as 0, so a jump in
        /// position does not start sway. GlideSpeed eases toward the speed at rate 4 per second and
        /// motion at 2 per second. Ground is resampled every 0.1 s for hunters and every 0.25 s for
        /// watchers.
        /// </summary>
        private void UpdateHem()
        {
            if (!bodyMesh)
            {
                return;
            }
            Vector3 moved = transform.position - lastPos;
            lastPos = transform.position;
            moved.y = 0f;
            float speed = Time.deltaTime > 0f ? moved.magnitude / Time.deltaTime : 0f;
            GlideSpeed = Mathf.Lerp(GlideSpeed, speed < 20f ? speed : 0f,
                Mathf.Min(1f, Time.deltaTime * 4f));
            float target = IsHunter && speed > 0.3f && speed < 20f && !Vanishing ? 1f : 0f;
            motion = Mathf.Lerp(motion, target, Mathf.Min(1f, Time.deltaTime * 2f));
            groundTimer -= Time.deltaTime;
            if (groundTimer <= 0f)
            {
                groundChanged = SampleGround();
                groundTimer = IsHunter ? 0.1f : 0.25f;
            }
            bool moving = motion > 0.001f;
            // Skips the mesh write when nothing moved or changed and the mesh is either already at
            // rest or already conformed to a slope. A still, flat, dirty mesh gets one more write
            // at near-zero sway to settle it.
            if (!moving && !groundChanged && (!hemDirty || onSlope))
            {
                return;
            }
            HufsaModel.AnimateHem(hemWork, Time.time, motion * HufsaConfig.HemSway.Value);
            if (onSlope)
            {
                HufsaModel.ConformToGround(hemWork, groundOffset);
            }
            bodyMesh.vertices = hemWork;
            bodyMesh.RecalculateNormals();
            bodyMesh.RecalculateBounds();
            // A flat mesh that has settled stays clean. A sloped one stays dirty, which routes
            // later idle frames into the skip above.
            hemDirty = moving || onSlope;
            groundChanged = false;
        }

        /// <summary>
        /// One offset per ring, index 0 to Segments, matching the entries of HufsaModel.BodyRest.
        /// </summary>
        private readonly float[] groundOffset = new float[HufsaModel.Segments + 1];
        private float groundTimer;
        private bool groundChanged;
        private bool onSlope;

        /// <summary>
        /// Each rest ring is moved into world space. Ground below water is raised to 0.3 m under
        /// the water level, and the gap is divided by the visual's height scale and clamped to
        /// −1.2..0.8. Example: a ring at y 10 over ground at 10.5, at scale 1, gives 0.5. Any
        /// offset over 0.03 marks a slope. A change over 0.01, or a change in slope state, reports
        /// a change.
        /// </summary>
        private bool SampleGround()
        {
            if (!visual || !ZoneSystem.instance || HufsaModel.BodyRest == null)
            {
                return false;
            }
            float scale = Mathf.Max(visual.lossyScale.y, 0.01f);
            bool changed = false;
            bool sloping = false;
            for (int i = 0; i <= HufsaModel.Segments; i++)
            {
                Vector3 ring = visual.TransformPoint(HufsaModel.BodyRest[i]);
                float offset = 0f;
                if (ZoneSystem.instance.GetGroundHeight(ring, out float ground))
                {
                    offset = Mathf.Clamp(
                        (Mathf.Max(ground, ZoneSystem.instance.m_waterLevel - 0.3f) - ring.y) / scale, -1.2f, 0.8f);
                }
                if (Mathf.Abs(offset) > 0.03f)
                {
                    sloping = true;
                }
                changed |= Mathf.Abs(offset - groundOffset[i]) > 0.01f;
                groundOffset[i] = offset;
            }
            changed |= sloping != onSlope;
            onSlope = sloping;
            return changed;
        }

        /// <summary>
        /// Pupils, nose, arms and fingers share the face-reveal alpha, and the teeth use the smile
        /// range. Tooth renderers switch off below 0.01. Once a fade has begun, the nose, arm and
        /// finger faders are left alone.
        /// </summary>
        private void UpdateReveal()
        {
            Transform cam = GameCamera.instance
                ? GameCamera.instance.transform
                : (Camera.main ? Camera.main.transform : null);
            if (!cam)
            {
                return;
            }
            Vector3 face = transform.position + Vector3.up * HufsaModel.EyeHeight * HufsaModel.Height * visualBaseScale.y;
            float d = Vector3.Distance(cam.position, face);
            float pupilAlpha = Reveal(d, HufsaConfig.FaceRevealNear.Value, HufsaConfig.FaceRevealFar.Value);
            float smileAlpha = IsHunter
                ? Reveal(d, HufsaConfig.HunterSmileRevealNear.Value, HufsaConfig.HunterSmileRevealFar.Value)
                : Reveal(d, HufsaConfig.SmileRevealNear.Value, HufsaConfig.SmileRevealFar.Value);
            foreach (Material m in pupilMats)
            {
                SetAlpha(m, pupilAlpha);
            }
            foreach (Material m in toothMats)
            {
                SetAlpha(m, smileAlpha);
            }
            foreach (Renderer r in toothRenderers)
            {
                r.enabled = smileAlpha > 0.01f;
            }
            if (fadeTime >= 0f)
            {
                return;
            }
            if (noseFader != null && noseFader.Lit && noseFader.Lit.HasProperty("_Color"))
            {
                // The nose's lit colour goes from white when hidden to 0.15 grey when fully
                // revealed.
                float w = Mathf.Lerp(1f, 0.15f, pupilAlpha);
                noseFader.Lit.color = new Color(w, w, w, 1f);
            }
            noseFader?.Set(pupilAlpha);
            armFader?.Set(pupilAlpha);
            fingerFader?.Set(pupilAlpha);
            if (arms)
            {
                arms.SetGlowVisibility(pupilAlpha);
            }
        }

        /// <summary>
        /// Near is forced at least 0.5 below far, so the divisor is never zero. The result is 1
        /// inside near, 0 beyond far, and an inverse smoothstep between. Example: near 5 and far 15
        /// at d 12.5 give f 0.75, which smooths to 0.84375, so the result is about 0.156.
        /// </summary>
        private static float Reveal(float d, float near, float far)
        {
            near = Mathf.Min(near, far - 0.5f);
            float f = Mathf.Clamp01((d - near) / (far - near));
            return 1f - f * f * (3f - 2f * f);
        }

        private static void SetAlpha(Material m, float a)
        {
            Color c = m.color;
            c.a = a;
            m.color = c;
        }
    }

    /// <summary>
    /// Runs on the local client and polls the local player every 0.5 s. It writes each ZDO flag
    /// only when the value flips, so other peers can test huntability without their own checks.
    /// </summary>
    internal class HufsaHuntState : MonoBehaviour
    {
        public const string RefugeKey = "hufsa_refuge";
        public const string UnreachableKey = "hufsa_unreachable";
        private float timer;

        private void Update()
        {
            timer += Time.deltaTime;
            if (timer < 0.5f)
            {
                return;
            }
            timer = 0f;
            Player p = Player.m_localPlayer;
            if (!p || !p.m_nview || !p.m_nview.IsValid())
            {
                return;
            }
            ZDO zdo = p.m_nview.GetZDO();
            bool refuge = IsRefuge(p);
            bool unreachable = IsUnreachable(p);
            if (zdo.GetBool(RefugeKey, false) != refuge)
            {
                zdo.Set(RefugeKey, refuge);
            }
            if (zdo.GetBool(UnreachableKey, false) != unreachable)
            {
                zdo.Set(UnreachableKey, unreachable);
            }
        }

        private static bool IsRefuge(Player p)
        {
            // Shelter, an interior, a bed, or a height above 3000 all count as refuge.
            return p.InShelter() || p.InInterior() || p.InBed() || p.transform.position.y > 3000f;
        }

        private static bool IsUnreachable(Player p)
        {
            // Being attached to or standing on a ship counts, as does standing in the Ash Lands or
            // the Ocean.
            if (p.IsAttachedToShip() || p.GetStandingOnShip())
            {
                return true;
            }
            Heightmap.Biome biome = HufsaEntity.BiomeAt(p.transform.position);
            return biome == Heightmap.Biome.AshLands || biome == Heightmap.Biome.Ocean;
        }

        /// <summary>
        /// A null ZDO is not huntable. Missing keys read as false, so a player that has never been
        /// polled counts as huntable.
        /// </summary>
        public static bool IsHuntable(ZDO zdo)
        {
            return zdo != null && !zdo.GetBool(RefugeKey, false) && !zdo.GetBool(UnreachableKey, false);
        }

        public static bool IsHuntable(Player p)
        {
            return p && !p.IsDead() && p.m_nview && p.m_nview.IsValid() && IsHuntable(p.m_nview.GetZDO());
        }
    }
}
