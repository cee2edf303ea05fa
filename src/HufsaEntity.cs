/*
 * Drives one networked creature that plays either the passive watcher or the chasing hunter,
 * depending on IsHunter. Shared state lives in ZDO keys (vanish, fade, fade length, forced, debug
 * lifetime). Every client reads those flags in Update and plays the same puff, shrink or fade, but
 * only the owner destroys the object. Each frame runs the biome check, hem animation, distance
 * reveal, stare measurement, eye glow and fade, in that order, so the fade's alpha writes come
 * last. Static helpers hold the biome, weather, time, combat and line-of-sight rules, plus the
 * Instances registry that other code scans.
 */
using UnityEngine;

namespace Hufsa
{
  /// <summary>
  /// Shared body of the Watcher and the Hunter: head, disc body, frost and sway all live here.
  /// </summary>
  class HufsaEntity : MonoBehaviour
  {
    /// <summary>
    /// Awake reads this to decide whether the two RPC handlers are registered, so it must already
    /// hold its final value when the component wakes.
    /// </summary>
    public bool IsHunter;
    /// <summary>
    /// Every ZDO key below goes through this view; most paths check IsValid first because the ZDO
    /// can be missing.
    /// </summary>
    internal ZNetView NView;

    /// <summary>
    /// How long, for the in-game debug command: a watcher marked with it despawns on its own shortly
    /// after. Normal watchers never get this.
    /// </summary>
    const string DebugKey = "hufsa_debug_secs";
    /// <summary>
    /// True for any positive stored value; Update also uses that value as the lifetime in seconds.
    /// </summary>
    public bool IsDebug => NView && NView.IsValid() && NView.GetZDO().GetFloat(DebugKey, 0f) > 0f;
    internal void MarkDebug(float seconds)
    {
      // The floor keeps the stored value positive, so IsDebug reads true even for zero or negative
      // input: MarkDebug(0) stores 0.1, and the watcher fades 0.1 s after its first valid Update.
      if (NView && NView.IsValid()) NView.GetZDO().Set(DebugKey, Mathf.Max(0.1f, seconds));
    }

    /// <summary>
    /// How long this watcher may be stared at before it becomes the hunter. Rolled once per watcher
    /// between the configured limits and shrunk with every hunt so far, never below the floor.
    /// </summary>
    public float StareLimit { get; private set; } = 8f;

    /// <summary>
    /// The child that the shrink, facing and hem act on; its starting position and scale are
    /// captured in Awake so the vanish can scale relative to them.
    /// </summary>
    Transform visual;
    Vector3 visualBasePos, visualBaseScale;
    ParticleSystem[] particles;
    /// <summary>
    /// Accessing rend.material gives each renderer its own material copy, so tinting one watcher
    /// leaves others alone; OnDestroy destroys these copies.
    /// </summary>
    readonly System.Collections.Generic.List<Material> pupilMats = new System.Collections.Generic.List<Material>();
    readonly System.Collections.Generic.List<Material> toothMats = new System.Collections.Generic.List<Material>();
    readonly System.Collections.Generic.List<Material> eyeMats = new System.Collections.Generic.List<Material>();
    /// <summary>
    /// Index-parallel to eyeMats: the resting colour each eye is scaled from in UpdateEyes.
    /// </summary>
    readonly System.Collections.Generic.List<Color> eyeBase = new System.Collections.Generic.List<Color>();
    readonly System.Collections.Generic.List<Renderer> toothRenderers = new System.Collections.Generic.List<Renderer>();
    Renderer noseRenderer;
    RevealFader noseFader, armFader, fingerFader;
    HufsaArms arms;
    Mesh bodyMesh;                  // hem tube re-posed each frame while walking/drifting
    Vector3[] hemWork;              // scratch for that
    float motion;                   // smoothed: the hem straightens when it stops
    bool hemDirty;                  // still restoring the resting pose
    Vector3 lastPos;                // last frame, for deriving walking speed
    float vanishTime = -1f;         // -1 while alive, otherwise time since vanish started
    ParticleSystem snowfall;        // the ice puffs drifting off them; only in the cold

    void Awake()
    {
      // Children are sorted by their exact names; a child without a Renderer, or with any other
      // name, is ignored here.
      NView = GetComponent<ZNetView>();
      visual = transform.Find("HufsaVisual");
      if (visual)
      {
        visualBasePos = visual.localPosition;
        visualBaseScale = visual.localScale;
        foreach (Transform child in visual)
        {
          var rend = child.GetComponent<Renderer>();
          if (!rend) continue;
          if (child.name == "Pupil") pupilMats.Add(rend.material);
          else if (child.name == "Tooth") { toothMats.Add(rend.material); toothRenderers.Add(rend); }
          else if (child.name == "Nose") noseRenderer = rend;
          else if (child.name == "Eye") { eyeMats.Add(rend.material); eyeBase.Add(rend.material.color); }
        }
        // The hem only animates when the model's rest vertices exist; hemWork is sized to match
        // them, and filter.mesh yields an instance mesh that OnDestroy frees.
        if (HufsaModel.BodyRest != null)
        {
          var filter = visual.Find("Body")?.GetComponent<MeshFilter>();
          if (filter)
          {
            bodyMesh = filter.mesh;
            hemWork = new Vector3[HufsaModel.BodyRest.Length];
          }
        }
      }
      // Collected once so the vanish and the fade can switch off every emitter, including the
      // frost snow.
      particles = GetComponentsInChildren<ParticleSystem>();
      foreach (var ps in particles)
        if (ps.name == "FrostSnow") snowfall = ps;
      // Hunters register neither handler, and both handlers act only on the owner, which alone may
      // destroy or flag the object.
      if (NView && !IsHunter)
      {
        // The hunter itself is spawned by the caller in BecomeHunter; the owner only has to remove
        // the watcher.
        NView.Register(BecomeHunterRpc, (long sender) =>
        {
          if (NView.IsValid() && NView.IsOwner()) ZNetScene.instance.Destroy(gameObject);
        });
        NView.Register<float>(FadeOutRpc, (long sender, float seconds) =>
        {
          if (NView.IsValid() && NView.IsOwner()) VanishSilently(seconds);
        });
      }
      // Seeding lastPos makes the first speed sample in UpdateHem zero instead of a jump from the
      // origin.
      lastPos = transform.position;
      Instances.Add(this);
    }

    void Start()
    {
      if (!IsHunter)
      {
        // Example: min 6, max 10, shrink 0.2, two hunts: the factor is 0.8² = 0.64, a roll of 8
        // gives 5.12, and with a floor of 3 the limit stays 5.12. If max is set below min, it is
        // raised to min and the roll is fixed.
        int hunts = HufsaDread.Instance ? HufsaDread.Instance.Hunts : 0;
        float min = HufsaConfig.StareLimitMin.Value;
        float max = Mathf.Max(min, HufsaConfig.StareLimitMax.Value);
        float shrink = Mathf.Pow(1f - Mathf.Clamp01(HufsaConfig.StareShrinkPerHunt.Value), hunts);
        StareLimit = Mathf.Max(HufsaConfig.StareLimitFloor.Value, Random.Range(min, max) * shrink);
      }
      // Faders are built once the arms component is fetched; calling UpdateReveal right away sets
      // correct alphas before the first rendered frame.
      if (noseRenderer) noseFader = new RevealFader(new System.Collections.Generic.List<Renderer> { noseRenderer });
      arms = GetComponent<HufsaArms>();
      if (arms)
      {
        armFader = new RevealFader(arms.ArmRenderers);
        fingerFader = new RevealFader(arms.FingerRenderers);
      }
      UpdateReveal();

      // A hunter appearing close to the local player announces itself
      if (!IsHunter || !Player.m_localPlayer || !MessageHud.instance) return;
      // A hunter that is already vanishing stays silent.
      if (NView && NView.IsValid() && NView.GetZDO().GetBool(VanishKey)) return;
      if (Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > HufsaConfig.WarningDistance.Value) return;
      MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "<color=#E0301E>Someone is hunting you!</color>", 0, null, false, true);
    }

    void OnDestroy()
    {
      Instances.Remove(this);
      // A watcher that was noticed and then left without being stared into a hunt is reported to
      // the dread, once, at removal.
      if (!IsHunter && Noticed && !OverStared && HufsaDread.Instance)
        HufsaDread.Instance.WatcherLeftNoticed();
      // These free the material copies made in Awake and BeginFade, plus the faders' and the
      // mesh's own copies.
      foreach (var m in eyeMats) if (m) Object.Destroy(m);
      foreach (var m in pupilMats) if (m) Object.Destroy(m);
      foreach (var m in toothMats) if (m) Object.Destroy(m);
      foreach (var m in fadeMats) if (m) Object.Destroy(m);
      noseFader?.Destroy();
      armFader?.Destroy();
      fingerFader?.Destroy();
      if (bodyMesh) Object.Destroy(bodyMesh);
    }

    public void MarkForced()
    {
      // Written to the ZDO, so Forced reads true on every client, not only on the one that set it.
      if (NView && NView.IsValid()) NView.GetZDO().Set(ForcedKey, true);
    }

    /// <summary>Quick puff, then shrink to nothing. Owner only.</summary>
    public void Vanish()
    {
      // Only the flag is set here; each client's Update sees it and plays the puff and shrink
      // itself.
      if (!NView || !NView.IsValid() || !NView.IsOwner()) return;
      NView.GetZDO().Set(VanishKey, true);
    }

    /// <summary>Fades out over the given seconds, or the configured time when none is given. Owner only.</summary>
    public void VanishSilently(float seconds = 0f)
    {
      if (!NView || !NView.IsValid() || !NView.IsOwner()) return;
      // A length is stored only when positive, so the default argument leaves BeginFade to fall
      // back on the configured time.
      if (seconds > 0f) NView.GetZDO().Set(FadeSecondsKey, seconds);
      NView.GetZDO().Set(FadeKey, true);
    }

    // ---------- fade ----------

    /// <summary>
    /// Particles stop and the materials move onto sprite-shader copies tinted by the scene light,
    /// so every renderer can be faded by its alpha.
    /// </summary>
    void BeginFade()
    {
      // A non-negative fadeTime starts UpdateFade and makes Vanishing true.
      fadeTime = 0f;
      float secs = NView.GetZDO().GetFloat(FadeSecondsKey, 0f);
      // The 0.05 s floor keeps UpdateFade from dividing by zero. Example: no stored length and a
      // configured 2 s gives 2 s.
      FadeDuration = Mathf.Max(0.05f, secs > 0f ? secs : HufsaConfig.FadeSeconds.Value);
      HufsaSoundBank.PlayDespawn(transform.position);
      foreach (var ps in particles) { var em = ps.emission; em.enabled = false; }
      if (!visual) return;
      var light = SceneLight();
      // Every renderer except particles and the silhouette glow
      foreach (var rend in visual.GetComponentsInChildren<Renderer>())
      {
        if (rend is ParticleSystemRenderer) continue;
        if (rend.GetComponent<SilhouetteGlow>()) continue;
        var m = rend.material;
        // Back onto the sprite shader, carrying the current tint, so it can be dimmed like the rest
        if (m.shader != HufsaPrefabs.SpriteShader && HufsaPrefabs.SpriteShader)
        {
          Color cur = m.HasProperty("_Color") ? m.color : Color.white;
          // RGB is multiplied by the scene light but alpha is kept, e.g. white (1,1,1,1) under
          // light (0.3,0.3,0.4) becomes (0.3,0.3,0.4,1).
          Color tinted = cur * light;
          tinted.a = cur.a;
          var s = new Material(HufsaPrefabs.SpriteShader)
          {
            mainTexture = m.HasProperty("_MainTex") ? m.mainTexture : null,
            color = tinted
          };
          pupilMats.Remove(m); toothMats.Remove(m); // the fade drives the copy from here
          Object.Destroy(m);
          rend.material = s;
          m = s;
        }
        // fadeBaseAlpha stays index-parallel to fadeMats, so each renderer fades from its own
        // starting alpha.
        fadeMats.Add(m);
        fadeBaseAlpha.Add(m.color.a);
      }
    }

    /// <summary>
    /// How bright the Hufsa should be, judged from the same light as everything else.
    /// Tinting it with this makes the dimming relative: noon leaves it as it is, night darkens it,
    /// and the colour never leaves this palette the way a plain fade to black can.
    /// </summary>
    static Color SceneLight()
    {
      // Example: ambient (0.2,0.2,0.25) plus a white sun at intensity 1 adds 0.4 per channel,
      // giving (0.6,0.6,0.65); each channel is clamped to 1 and alpha is forced to 1.
      Color c = RenderSettings.ambientLight;
      var sun = EnvMan.instance ? EnvMan.instance.m_dirLight : null;
      // The sun adds some weight on top of the ambient
      if (sun && sun.enabled) c += sun.color * sun.intensity * 0.4f;
      return new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), 1f);
    }

    /// <summary>Drives the visual alpha while fading, and removes the object once the fade is done (owner only).</summary>
    void UpdateFade()
    {
      // Negative means no fade has started.
      if (fadeTime < 0f) return;
      fadeTime += Time.deltaTime;
      // t runs from 1 to 0. Example: a 2 s fade at 0.5 s gives t = 0.75, so a material starting at
      // alpha 0.8 shows 0.6.
      float t = 1f - Mathf.Clamp01(fadeTime / FadeDuration);
      FadeAlpha = GlowAlpha = t;
      for (int i = 0; i < fadeMats.Count; i++)
        if (fadeMats[i]) { var c = fadeMats[i].color; c.a = fadeBaseAlpha[i] * t; fadeMats[i].color = c; }
      // The extra 0.1 s lets a frame render at zero alpha first, and only the owner removes the
      // object from the network.
      if (fadeTime >= FadeDuration + 0.1f && NView.IsOwner())
        ZNetScene.instance.Destroy(gameObject);
    }

    // ---------- biome rules, one place for every consumer ----------

    public static Heightmap.Biome BiomeAt(Vector3 pos)
    {
      // Without a world generator every position is None, so the biome lists only match an entry
      // literally named None.
      return WorldGenerator.instance == null ? Heightmap.Biome.None : WorldGenerator.instance.GetBiome(pos);
    }

    /// <summary>
    /// Night everywhere but the Ashlands; by day only the Deep North, and only if the setting allows it.
    /// </summary>
    public static bool IsHufsaTime(Vector3 pos)
    {
      var biome = BiomeAt(pos);
      // The Ashlands check comes first, so night never overrides it.
      if (biome == Heightmap.Biome.AshLands) return false;
      if (EnvMan.IsNight()) return true;
      return HufsaConfig.DeepNorthDaytime.Value && biome == Heightmap.Biome.DeepNorth;
    }

    /// <summary>
    /// Where the Watcher may appear at all: never in the Ashlands; otherwise at night, or in the
    /// configured day and bad-weather biomes.
    /// </summary>
    public static bool WatcherMayAppear(Vector3 pos)
    {
      var biome = BiomeAt(pos);
      if (biome == Heightmap.Biome.AshLands) return false;
      // The permissive gate: a biome in the bad-weather list passes here whatever the current
      // weather is.
      return EnvMan.IsNight() || InList(HufsaConfig.WatcherDayBiomes.Value, biome)
        || InList(HufsaConfig.WatcherBadWeatherBiomes.Value, biome);
    }
    public static bool IsWatcherTime(Vector3 pos)
    {
      if (!WatcherMayAppear(pos)) return false;
      // Unlike WatcherMayAppear, a bad-weather biome only counts while IsBadWeather holds. For
      // example, a listed biome on a clear day may host a watcher but is not watcher time.
      if (EnvMan.IsNight() || InList(HufsaConfig.WatcherDayBiomes.Value, BiomeAt(pos))) return true;
      return IsBadWeather();
    }

    /// <summary>Current environment name, empty when there is none.</summary>
    public static string CurrentWeather()
    {
      // Returns an empty string both when the environment manager is absent and when it has no
      // current environment.
      return EnvMan.instance ? EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "" : "";
    }
    public static bool IsBadWeather()
    {
      string weather = CurrentWeather().ToLowerInvariant();
      if (weather.Length == 0) return false;
      // A case-insensitive substring match: keywords "rain, storm" match an environment named
      // ThunderStorm. Empty entries, e.g. from a trailing comma, are skipped.
      foreach (var keyword in HufsaConfig.BadWeatherKeywords.Value.Split(','))
      {
        string k = keyword.Trim().ToLowerInvariant();
        if (k.Length > 0 && weather.Contains(k)) return true;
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

    /// <summary>1 in the cold, the configured fraction where the forest isn't freezing.</summary>
    public float FrostFactor => Mild ? Mathf.Clamp01(HufsaConfig.MildFrostFactor.Value) : 1f;

    static bool InList(string list, Heightmap.Biome biome)
    {
      // Entries are trimmed and compared to the enum name ignoring case, so "Meadows, blackforest"
      // matches BlackForest.
      foreach (var part in list.Split(','))
        if (string.Equals(part.Trim(), biome.ToString(), System.StringComparison.OrdinalIgnoreCase)) return true;
      return false;
    }

    /// <summary>Mistlands, or bad weather by day.</summary>
    public static bool LowVisibility(Vector3 pos)
    {
      // The Mistlands count at any hour; bad weather counts only by day.
      return (BiomeAt(pos) == Heightmap.Biome.Mistlands) || (!EnvMan.IsNight() && IsBadWeather());
    }

    /// <summary>
    /// Every HufsaEntity registers in Awake and leaves in OnDestroy, so this lists exactly the
    /// entities loaded on this client.
    /// </summary>
    internal static readonly System.Collections.Generic.List<HufsaEntity> Instances = new System.Collections.Generic.List<HufsaEntity>();
    /// <summary>
    /// Scratch buffers reused by every call, so each call overwrites the previous results; at most
    /// 32 ray hits and 256 sphere colliders are seen.
    /// </summary>
    static readonly RaycastHit[] lineHits = new RaycastHit[32];
    static readonly System.Collections.Generic.HashSet<Transform> lineRoots = new System.Collections.Generic.HashSet<Transform>();
    /// <summary>
    /// Negative until the mask is built on first use by either query below.
    /// </summary>
    static int obstacleMask = -1;
    static readonly Collider[] openHits = new Collider[256];
    static readonly System.Collections.Generic.HashSet<TreeBase> openTrees = new System.Collections.Generic.HashSet<TreeBase>();

    public static int ObstaclesBetween(Vector3 a, Vector3 b)
    {
      if (obstacleMask < 0)
        obstacleMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
      Vector3 d = b - a;
      float len = d.magnitude;
      // Points closer than 0.1 m count no obstacles, which also avoids dividing by a near-zero
      // length.
      if (len < .1f) return 0;
      int n = Physics.RaycastNonAlloc(a, d / len, lineHits, len, obstacleMask, QueryTriggerInteraction.Ignore);
      lineRoots.Clear();
      for (int i = 0; i < n; i++)
        if (lineHits[i].collider) lineRoots.Add(lineHits[i].collider.transform.root);
      return lineRoots.Count;      // trunks, rocks, walls: each hit counts once however thick it is
    }

    /// <summary>How close you may come before a watcher vanishes: obstacles between you and it
    /// shorten the range.</summary>
    public static float WatcherVanishDistance(Vector3 watcherPos, Vector3 playerEye)
    {
      // The ray aims 1.5 m above the watcher's feet.
      int blocked = ObstaclesBetween(playerEye, watcherPos + Vector3.up * 1.5f);
      // Example: open distance 40, dense distance 20 and two obstacles give t = 0.5 and 30 m; four
      // or more obstacles give the full 20 m.
      float d = Mathf.Lerp(HufsaConfig.WatcherVanishDistance.Value, HufsaConfig.WatcherVanishDense.Value,
        Mathf.Clamp01(blocked / 4f));
      // Low visibility (mist, bad weather) caps it at the low-visibility distance
      if (LowVisibility(watcherPos)) d = Mathf.Min(d, HufsaConfig.LowVisibilityVanishDistance.Value);
      return d;
    }

    /// <summary>1 in a clearing, falling to 0 with eight or more trees within 30 m. Each tree counts
    /// once however many colliders it has.</summary>
    public static float Openness(Vector3 pos)
    {
      if (obstacleMask < 0)
        obstacleMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
      // Only colliders under a TreeBase count, so rocks and buildings inside the sphere leave
      // openness untouched.
      int n = Physics.OverlapSphereNonAlloc(pos, 30f, openHits, obstacleMask, QueryTriggerInteraction.Ignore);
      openTrees.Clear();
      for (int i = 0; i < n; i++)
      {
        var tb = openHits[i] ? openHits[i].GetComponentInParent<TreeBase>() : null;
        if (tb) openTrees.Add(tb);
      }
      // Example: four distinct trees give 1 − 4/8 = 0.5.
      return 1f - Mathf.Clamp01(openTrees.Count / 8f);
    }

    public static float WatcherVanishDistanceAt(Vector3 pos)
    {
      // Unlike WatcherVanishDistance, obstacles are ignored: only the two configured distances are
      // chosen between.
      if (!LowVisibility(pos)) return HufsaConfig.WatcherVanishDistance.Value;
      return HufsaConfig.LowVisibilityVanishDistance.Value;
    }

    /// <summary>Whether a hunter that isn't vanishing is within the radius.</summary>
    public static bool AnyHunterWithin(Vector3 pos, float radius)
    {
      foreach (var h in Instances)
        if (h.IsHunter && !h.Vanishing && (h.transform.position - pos).sqrMagnitude < radius * radius) return true;
      return false;
    }

    public static bool AnyHunterLoaded()
    {
      // Only hunters loaded on this client are seen.
      foreach (var h in Instances)
        if (h.IsHunter && !h.Vanishing) return true;
      return false;
    }

    /// <summary>
    /// Nearest living player of the session, any of them, not just the local one.
    /// </summary>
    public static Player FindNearestPlayer(Vector3 pos, out float distance)
    {
      // With no living player, the result is null and the distance stays at float.MaxValue.
      Player best = null; distance = float.MaxValue;
      foreach (var p in Player.GetAllPlayers())
      {
        if (!p || p.IsDead()) continue;
        float d = Vector3.Distance(p.transform.position, pos);
        if (d < distance) { distance = d; best = p; }
      }
      return best;
    }

    /// <summary>
    /// Runs the vanish and the fade, the debug timeout and the per-frame visuals.
    /// </summary>
    void Update()
    {
      // Nothing below runs, not even visuals, until the ZDO is valid.
      if (!NView || !NView.IsValid()) return;

      // Every instance sees the flag; only the owner removes the object afterwards,
      // so a client can't delete something it isn't responsible for.
      if (vanishTime < 0f && NView.GetZDO().GetBool(VanishKey)) { vanishTime = 0f; foreach (var ps in particles) { var em = ps.emission; em.enabled = false; } HufsaPrefabs.SpawnVanishPuff(transform.position, visualBaseScale.x); HufsaSoundBank.PlayDespawn(transform.position); }
      // Example: over the 0.35 s shrink, eased = 1 − t². Halfway, the visual is at 75% scale and
      // lifted 0.3 m per unit of scale; at the end it is scaled to nothing and lifted 1.2 m per
      // unit.
      if (vanishTime >= 0f && visual)
      {
        vanishTime += Time.deltaTime;
        float t = Mathf.Clamp01(vanishTime / ShrinkDuration);
        float eased = 1f - t * t;
        visual.localPosition = visualBasePos + new Vector3(0f, (1f - eased) * 1.2f * visualBaseScale.y, 0f);
        visual.localScale = visualBaseScale * eased;
      }
      // A fade starts only once and never while a vanish is running.
      if (fadeTime < 0f && vanishTime < 0f && NView.GetZDO().GetBool(FadeKey)) BeginFade();

      // The debug lifetime counts from the first valid Update, not from spawning.
      if (bornAt < 0f) bornAt = Time.time;
      // The default of 3 s is never used here, since IsDebug already requires the key to be
      // positive.
      if (IsDebug && NView.IsOwner() && !Vanishing && Time.time - bornAt >= NView.GetZDO().GetFloat(DebugKey, 3f))
        VanishSilently();

      // Sighting runs before the eyes, and the fade runs last so its alpha writes win over the
      // reveal.
      UpdateBiome();
      UpdateHem();
      UpdateReveal();
      UpdateSighting();
      UpdateEyes();
      UpdateFade();
      // The shrink ends at 0.35 s, so the object stays invisible until the owner removes it at one
      // second; other clients only hide it.
      if (vanishTime >= VanishDuration && NView.IsOwner())
        ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>
    /// Written by HufsaSight.Measure, and zeroed here when the head is out of range or off screen.
    /// </summary>
    public float SightVisible { get; internal set; }
    /// <summary>How much of the face is turned toward the camera: the other half of "it sees you".</summary>
    public float SightFace { get; internal set; }
    /// <summary>How tall the watcher stands on screen right now, for the sight passes to gate on.</summary>
    public float SightScreenHeight { get; private set; }
    /// <summary>
    /// The distance the Watcher can be glimpsed from this frame, seen through the world's own fog.
    /// </summary>
    public float SightRangeNow { get; private set; }
    /// <summary>Angle in degrees between the camera's view and the watcher's head.</summary>
    public float SightAngle { get; private set; } = 180f;

    internal bool SightPending;
    internal float SightNextAt;
    /// <summary>
    /// Read in OnDestroy: a watcher with this set is not reported to the dread as having left.
    /// </summary>
    internal bool OverStared;
    float lastRate;
    /// <summary>
    /// Starting at MinValue means the stare grace can never apply before the first real stare.
    /// </summary>
    float lastSeenAt = float.MinValue;

    /// <summary>How strongly the Watcher is being stared at this frame, 0..1. See <see cref="OffCentreRate"/> for the off-centre rate.</summary>
    public float LookRate { get; private set; }

    /// <summary>True once it has been noticed.</summary>
    public bool Noticed { get; private set; }

    /// <summary>Set when the dread counts this as the first notice; the stare limit is then capped.</summary>
    public bool HarmlessLesson { get; private set; }

    internal void MarkNoticed()
    {
      // Repeat calls do nothing, so the dread's Notice runs at most once per watcher.
      if (Noticed) return;
      Noticed = true;
      HarmlessLesson = HufsaDread.Instance && HufsaDread.Instance.Notice();
      // This can only lower the limit: a rolled 9 with a first-stare limit of 4 becomes 4.
      if (HarmlessLesson) StareLimit = Mathf.Min(StareLimit, HufsaConfig.FirstStareLimit.Value);
      HufsaDebug.OnNoticed(this);
    }

    /// <summary>Measures how visibly and how head-on the local player is looking at this watcher
    /// and sets the look rate from that.</summary>
    void UpdateSighting()
    {
      // Reset every frame, so any early return below means no stare this frame.
      LookRate = 0f;
      if (IsHunter || Vanishing || PhotoHold || IsDebug) return;   // free-fly camera and debug watchers: nothing reacts
      var player = Player.m_localPlayer;
      var cam = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
      if (!player || player.IsDead() || !cam || !visual) return;

      float s = visualBaseScale.y;
      // 2.23 × 1.15 ≈ 2.56 m per unit of visual scale above the feet; UpdateReveal measures from
      // the same point.
      Vector3 watcher = transform.position + Vector3.up * HufsaModel.EyeHeight * HufsaModel.Height * s;    // head highlight
      // The effective range is the smaller of the configured range and the fog range.
      SightRangeNow = Mathf.Min(HufsaConfig.SightRange.Value, HufsaSight.FogRange());
      bool inRange = Vector3.Distance(cam.transform.position, watcher) < SightRangeNow;
      // The screen region only has to overlap the 0..1 viewport on both axes, so a partly visible
      // watcher counts as on screen.
      bool onScreen = HufsaSight.ScreenRegion(cam, transform.position, s, out var r, out float rTop,
        out float rBottom) && r.xMax > 0f && r.xMin < 1f && r.yMax > 0f && r.yMin < 1f;
      SightScreenHeight = onScreen ? r.height : 0f;

      if (inRange && onScreen) HufsaSight.Measure(this, visual, cam, r, rTop, rBottom);
      else SightVisible = SightFace = 0f;

      float threshold = HufsaConfig.SightMinVisible.Value;
      // A watcher lost in the mist or a broadleaf forest does not count: the eye has to actually hold it
      bool staring = inRange && onScreen && r.height >= HufsaConfig.SightMinScreenHeight.Value
        && SightVisible >= threshold && SightFace >= threshold;

      // Angle between the view direction and the head point
      SightAngle = Vector3.Angle(cam.transform.forward, watcher - cam.transform.position);

      if (staring)
      {
        lastSeenAt = Time.time;
        // Dead centre fills at the required pace; off centre fills slower, scaled by how strict this
        // watcher already is.
        lastRate = SightAngle <= HufsaConfig.StareCone.Value ? 1f : OffCentreRate();
        LookRate = lastRate;
      }
      else if (onScreen && Time.time - lastSeenAt < HufsaConfig.StareGrace.Value)
        LookRate = lastRate;   // hold the eyes through a blink or a crowd passing in front
    }

    /// <summary>Turns the angle off centre into a fill rate, from the watcher's own stare limit relative
    /// to the floor and the maximum.</summary>
    float OffCentreRate()
    {
      // Example: floor 2, max 10 and a limit of 6 give strictness 0.5; off-centre settings 4 and
      // 12 give a rate of 8, and the result is clamp01(6/8) = 0.75.
      float floor = HufsaConfig.StareLimitFloor.Value;
      // Keeping max at least 0.01 above the floor avoids dividing by zero; the rate's 0.1 floor
      // does the same for the final division.
      float max = Mathf.Max(floor + .01f, HufsaConfig.StareLimitMax.Value);
      float strictness = Mathf.Clamp01((StareLimit - floor) / (max - floor));
      float rate = Mathf.Lerp(HufsaConfig.StareOffCentreMin.Value, HufsaConfig.StareOffCentreMax.Value, strictness);
      return Mathf.Clamp01(StareLimit / Mathf.Max(.1f, rate));
    }

    /// <summary>Fades out over the configured time.</summary>
    internal void SlipAway()
    {
      RequestFade(HufsaConfig.FadeSeconds.Value);
    }

    /// <summary>The dissolve, on whoever owns it.</summary>
    internal void RequestFade(float seconds)
    {
      // A watcher that is already vanishing or fading ignores further requests.
      if (Vanishing || !NView || !NView.IsValid()) return;
      if (NView.IsOwner())
      {
        // Tell the server this watcher is gone
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "Hufsa_WatcherGone");
        VanishSilently(seconds);
      }
      else NView.InvokeRPC(FadeOutRpc, seconds);
    }
    const string FadeOutRpc = "Hufsa_FadeOut";
    const string BecomeHunterRpc = "Hufsa_BecomeHunter";

    /// <summary>In combat right now, for the local player.</summary>
    public static bool InCombatNow => LocalInCombat(Player.m_localPlayer);
    /// <summary>
    /// One definition of "in combat" for the whole mod: combat music, being targeted, or a new hit
    /// from an attacker, held for the configured linger time.
    /// </summary>
    public static bool LocalInCombat(Player me)
    {
      if (!me) return false;
      // A hit counts only if it is a different HitData than the one last seen and has an attacker,
      // so a single old hit cannot keep refreshing the linger.
      bool hit = me.m_lastHit != null && me.m_lastHit != lastHitSeen && me.m_lastHit.GetAttacker();
      lastHitSeen = me.m_lastHit;
      if ((MusicMan.instance && MusicMan.instance.InCombat() || me.IsTargeted()) || hit)
        lastCombat = Time.time;
      // Example: with a linger of 5, this stays true for 5 s after the last combat signal;
      // lastCombat starts at MinValue, so it starts false.
      return Time.time - lastCombat < HufsaConfig.CombatLinger.Value;
    }
    static float lastCombat = float.MinValue;
    static HitData lastHitSeen;

    /// <summary>Any instance may ask: the owner applies it to whichever instance it is.</summary>
    internal static void BecomeHunter(HufsaEntity watcher, Vector3 at, Player me)
    {
      var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Hufsa_Hunter") : null;
      // Nothing happens without a registered hunter prefab and a living player.
      if (!prefab || !me || me.IsDead()) return;
      // The direction is flattened so the hunter faces the player level; within 0.1 m it keeps the
      // identity rotation.
      Vector3 dir = me.transform.position - at; dir.y = 0f;
      var go = Object.Instantiate(prefab, at, dir.sqrMagnitude > .01f ? Quaternion.LookRotation(dir) : Quaternion.identity);
      HunterBehaviour.SetPrey(go.GetComponent<ZNetView>(), me);
      HufsaDread.Instance?.OnHunted();
      HufsaPlugin.Log.LogInfo("The Watcher you stared at has started hunting you");

      // The hunter is spawned even when the watcher is already gone; only its removal is skipped.
      if (!watcher || !watcher.NView || !watcher.NView.IsValid()) return;
      // Hiding the visual at once stops the watcher and the hunter from showing together while the
      // owner acts.
      if (watcher.visual) watcher.visual.gameObject.SetActive(false);
      // The owner removes it directly; any other client asks the owner through the RPC registered
      // in Awake.
      if (watcher.NView.IsOwner()) ZNetScene.instance.Destroy(watcher.gameObject);
      else watcher.NView.InvokeRPC(BecomeHunterRpc);
    }

    /// <summary>
    /// True while the camera is a detached free-fly one: watchers then face the camera and stop reacting.
    /// </summary>
    public static bool PhotoHold => GameCamera.InFreeFly();

    /// <summary>
    /// Turns the watcher to face the player. On the body node that is the whole job: the head is a
    /// child and follows along. The hunter keeps its own chase facing, so watchers only.
    /// </summary>
    void LateUpdate()
    {
      if (IsHunter || !visual || !Player.m_localPlayer) return;
      // In free-fly the watcher turns to the detached camera instead of the player.
      var anchor = PhotoHold && GameCamera.instance ? GameCamera.instance.transform.position : Player.m_localPlayer.transform.position;
      Vector3 toPlayer = anchor - transform.position;
      toPlayer.y = 0f;
      // Only the horizontal direction is used, and within 0.1 m the last facing is kept.
      if (toPlayer.sqrMagnitude > .01f)
        visual.rotation = Quaternion.LookRotation(toPlayer);
    }

    /// <summary>Eases the eye glow toward the current stare, faster up than down.</summary>
    float eyeGlow = 1f;
    void UpdateEyes()
    {
      // Eyes freeze once a fade starts, so they don't fight the fade's alpha.
      if (IsHunter || fadeTime >= 0f || eyeMats.Count == 0) return;
      float target = HufsaStare.EyeGlow(this);
      // The glow rises at 6 per second and falls at 1.5: going from 0.2 to 1 takes about 0.13 s,
      // and back takes about 0.53 s.
      eyeGlow = Mathf.MoveTowards(eyeGlow, target, Time.deltaTime * (target > eyeGlow ? 6f : 1.5f));
      for (int i = 0; i < eyeMats.Count; i++)
        if (eyeMats[i]) { var cc = eyeBase[i] * eyeGlow; cc.a = eyeBase[i].a; eyeMats[i].color = cc; }
    }

    /// <summary>Whether it stands in a mild biome; rechecked once a second.</summary>
    public bool Mild { get; private set; }
    float biomeCheck;
    void UpdateBiome()
    {
      // biomeCheck starts at zero, so the first Update checks at once and then once a second.
      biomeCheck -= Time.deltaTime;
      if (biomeCheck > 0f) return;
      biomeCheck = 1f;
      Mild = IsMildBiome(transform.position);
      // While vanishing, the emission stopped by the vanish or fade is left off.
      if (snowfall && !Vanishing) { var em = snowfall.emission; em.enabled = !Mild; }
    }

    // ---------- hem: the side ring of the body swings about the underside, but only while a hunter
    //            is actually moving. Below a small threshold the hem settles back. ----------
    readonly float[] groundOffset = new float[HufsaModel.Segments + 1];   // vertical correction per ring point
    bool onSlope;
    float groundTimer;
    bool groundChanged;

    /// <summary>Horizontal speed in m/s, smoothed.</summary>
    public float GlideSpeed { get; private set; }
    /// <summary>True once the hunter has glided faster than 0.6 m/s.</summary>
    public bool HasMoved { get; private set; }

    void UpdateHem()
    {
      if (!bodyMesh) return;

      // Speed from the prefab itself; jumps (network catch-up) rejected by the sanity cap
      Vector3 delta = transform.position - lastPos;
      lastPos = transform.position;
      delta.y = 0f;
      float speed = Time.deltaTime > 0f ? delta.magnitude / Time.deltaTime : 0f;
      GlideSpeed = Mathf.Lerp(GlideSpeed, speed < 20f ? speed : 0f, Mathf.Min(1f, Time.deltaTime * 4f));
      // HasMoved is only ever set true, never reset.
      if (IsHunter && GlideSpeed > .6f) HasMoved = true;

      // Only a moving hunter sways its hem
      float target = IsHunter && speed > .3f && speed < 20f && !Vanishing ? 1f : 0f;
      // Motion eases toward its target at about twice deltaTime, so the sway builds up and dies
      // down over roughly half a second.
      motion = Mathf.Lerp(motion, target, Mathf.Min(1f, Time.deltaTime * 2f));

      // Ground: sampled a few times a second, more often for the hunter
      groundTimer -= Time.deltaTime;
      // The hunter samples every 0.1 s and the watcher every 0.25 s.
      if (groundTimer <= 0f) { groundChanged = SampleGround(); groundTimer = IsHunter ? 0.1f : 0.25f; }

      // Nothing to rewrite while still, on unchanged ground, with the pose already in place
      bool moving = motion > .001f;
      // On a slope with nothing changed, the conformed pose already in the mesh is kept; on flat
      // ground, one more write is made after the motion stops to restore the rest pose.
      if (!moving && !groundChanged && (!hemDirty || onSlope)) return;

      HufsaModel.AnimateHem(hemWork, Time.time, motion * HufsaConfig.HemSway.Value);
      // Ground conforming is only applied while some ring point is off by more than 0.03.
      if (onSlope) HufsaModel.ConformToGround(hemWork, groundOffset);
      bodyMesh.vertices = hemWork;
      bodyMesh.RecalculateNormals();  // swung skirt takes light on its real faces
      bodyMesh.RecalculateBounds();   // the renderer culls against the mesh: it must cover the swung hem
      // hemDirty stays true on slopes, so MovingBodyVertices keeps exposing the conformed
      // vertices.
      hemDirty = moving || onSlope;
      groundChanged = false;
    }

    /// <summary>Height under each of the 49 ring points minus where it currently sits.</summary>
    bool SampleGround()
    {
      if (!visual || ZoneSystem.instance == null || HufsaModel.BodyRest == null) return false;
      // Dividing by the world scale turns metres into the mesh's local units; the 0.01 floor
      // avoids dividing by zero.
      float k = Mathf.Max(visual.lossyScale.y, .01f);
      bool changed = false, slope = false;
      for (int i = 0; i <= HufsaModel.Segments; i++)
      {
        Vector3 w = visual.TransformPoint(HufsaModel.BodyRest[i]);
        float off = 0f;
        if (ZoneSystem.instance.GetGroundHeight(w, out float g))
          off = Mathf.Clamp((Mathf.Max(g, ZoneSystem.instance.m_waterLevel - .3f) - w.y) / k, -1.2f, .8f);
        // Any point off by more than 0.03 marks a slope; a change of more than 0.01 since the last
        // sample marks the ground as changed.
        if (Mathf.Abs(off) > .03f) slope = true;
        if (Mathf.Abs(off - groundOffset[i]) > .01f) changed = true;
        groundOffset[i] = off;
      }
      // Entering or leaving a slope also counts as a change, so the flat pose gets rewritten once.
      changed |= slope != onSlope; onSlope = slope;
      return changed;
    }

    // ---------- reveal: face and smile fade in with camera distance, each between its own
    //            near and far setting ----------
    float fadeTime = -1f;
    readonly System.Collections.Generic.List<Material> fadeMats = new System.Collections.Generic.List<Material>();
    readonly System.Collections.Generic.List<float> fadeBaseAlpha = new System.Collections.Generic.List<float>();
    public float FadeAlpha { get; private set; } = 1f;

    /// <summary>
    /// Both alphas start at 1 and are only lowered by UpdateFade.
    /// </summary>
    public float GlowAlpha { get; private set; } = 1f;
    float FadeDuration = NormalFadeDuration;

    void UpdateReveal()
    {
      var cam = GameCamera.instance ? GameCamera.instance.transform
              : Camera.main ? Camera.main.transform : null;
      if (!cam) return;

      // Same head point the sighting measures from
      Vector3 headCenter = transform.position + Vector3.up * HufsaModel.EyeHeight * HufsaModel.Height * visualBaseScale.y;
      float dist = Vector3.Distance(cam.position, headCenter);

      // The smile uses separate near and far settings for the hunter.
      float revealFace = Reveal(dist, HufsaConfig.FaceRevealNear.Value, HufsaConfig.FaceRevealFar.Value);
      float revealSmile = IsHunter
        ? Reveal(dist, HufsaConfig.HunterSmileRevealNear.Value, HufsaConfig.HunterSmileRevealFar.Value)
        : Reveal(dist, HufsaConfig.SmileRevealNear.Value, HufsaConfig.SmileRevealFar.Value);

      foreach (var m in pupilMats) SetAlpha(m, revealFace);
      foreach (var m in toothMats) SetAlpha(m, revealSmile);
      // Teeth below 0.01 alpha are disabled outright instead of drawn transparent.
      foreach (var r in toothRenderers) r.enabled = revealSmile > .01f;

      if (fadeTime >= 0f) return; // despawn ramp owns the alpha now
      // The nose darkens from white toward 15% grey as the face is revealed
      if (noseFader != null && noseFader.Lit && noseFader.Lit.HasProperty("_Color"))
      {
        float nc = Mathf.Lerp(1f, .15f, revealFace);
        noseFader.Lit.color = new Color(nc, nc, nc, 1f);
      }
      // Nose, arms, fingers and arm glow all follow the face reveal, not the smile.
      noseFader?.Set(revealFace);
      armFader?.Set(revealFace);
      fingerFader?.Set(revealFace);
      if (arms) arms.SetGlowVisibility(revealFace);
    }

    static float Reveal(float d, float near, float far)
    {
      // Near is kept at least 0.5 below far, so the division never hits zero.
      near = Mathf.Min(near, far - .5f);
      float t = Mathf.Clamp01((d - near) / (far - near));
      // An inverted smoothstep. Example: near 10, far 30, distance 20 gives t = 0.5 and reveal
      // 0.5; distances up to 10 give 1, and 30 or more give 0.
      return 1f - t * t * (3f - 2f * t);
    }

    static void SetAlpha(Material m, float a)
    {
      // Only alpha changes; RGB is left as it is.
      var c = m.color; c.a = a; m.color = c;
    }

    const string VanishKey = "hufsa_vanish";
    const string ForcedKey = "hufsa_forced";
    /// <summary>
    /// True from the first frame of either the puff-and-shrink or the fade.
    /// </summary>
    public bool Vanishing => vanishTime >= 0f || fadeTime >= 0f;
    public bool Forced => NView && NView.IsValid() && NView.GetZDO().GetBool(ForcedKey);
    /// <summary>
    /// Null once the hem has settled flat; otherwise this shares the scratch array that UpdateHem
    /// rewrites every frame.
    /// </summary>
    public Vector3[] MovingBodyVertices => hemDirty ? hemWork : null;
    const float VanishDuration = 1f;
    const float ShrinkDuration = 0.35f;
    const string FadeKey = "hufsa_fade";
    const string FadeSecondsKey = "hufsa_fade_secs"; // per-spawn fade time; absent means the normal duration
    const float NormalFadeDuration = 0.5f;
    float bornAt = -1f;
  }
}
