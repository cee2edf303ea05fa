/*
 * Keeps the per-character night-hunt tally: each noticed Hufsa feeds a capped count, and each
 * nightfall a roll that grows with every quiet night may schedule a hunt for later that night.
 * Counters are read from the local player's custom data whenever the player changes and written
 * back after each change. Update ties it together every frame: reload if needed, track the
 * day/night edge, sound the breath warning, and fire the hunt RPC when its time comes. It also
 * reports the count to the server. Notice, WatcherLeftNoticed and the reset RPC feed in from
 * outside.
 */
using UnityEngine;

namespace Hufsa;

/// <summary>
/// The night hunt:
/// <para>
/// - Every Hufsa you NOTICE adds one to the count (the cap is six).
/// - Each night the chance it comes for you is Base + quiet nights * PerNight, up to Cap.
/// - While the night plays, the game warns: breath on the wind, then it is on you.
/// - After a hunt the night is spent: you rest a night or two, then it builds again.
/// </para>
/// State lives on the local player (custom data) so listen/dedicated clients keep their own.
/// </summary>
internal class HufsaDread : MonoBehaviour
{
    public const string RpcDread = "Hufsa_Dread";      // client -> server: my current Dread
    public const string RpcDreadReset = "Hufsa_DreadReset"; // server -> client: a Hufsa got you
    public const string RpcNightHunt = "Hufsa_NightHunt"; // client -> server: the night hunt is firing
    private const string CountKey = "hufsa_dread";     // recognition count
    private const string EncountersKey = "hufsa_encounters"; // Hufsas noticed and dealt with, ever
    private const string HuntsKey = "hufsa_hunts";           // times the night has come for you, ever
    private const string HuntDayKey = "hufsa_hunt_day";     // last day that counted, so multiplayer hunts on one day count once
    private const string QuietKey = "hufsa_quiet_nights";
    private const string RestKey = "hufsa_rest_nights";
    /// <summary>
    /// Day of the last nightfall handled, so one night is never rolled twice.
    /// </summary>
    private const string NightKey = "hufsa_last_night";
    public const int FamiliarityCap = 6;

    /// <summary>Hufsas noticed since the last hunt, up to FamiliarityCap.</summary>
    public int Count { get; private set; }
    /// <summary>Every Hufsa this character has ever noticed and dealt with, back through all hunts.</summary>
    public int Encounters { get; private set; }
    /// <summary>Times the night has come for this character.</summary>
    public int Hunts { get; private set; }
    internal static HufsaDread Instance;

    /// <summary>
    /// Count as a 0..1 fraction of the cap: 3 noticed gives 0.5.
    /// </summary>
    public float Familiarity => Mathf.Clamp01(Count / (float)FamiliarityCap);

    /// <summary>
    /// The player the fields were loaded for; a different local player triggers a fresh Load.
    /// </summary>
    private Player loadedFor;
    private bool wasNight;
    public int QuietNights { get; private set; }
    public int RestNights { get; private set; }
    public bool NoticedTonight { get; private set; }
    public float TonightChance { get; private set; }
    /// <summary>
    /// Time.time at which tonight's hunt fires; any value below zero means none is scheduled.
    /// </summary>
    public float HuntAt { get; private set; } = -1f;
    private int huntDay = -1;
    private int lastNight = -1;
    private bool warnedBreath;
    /// <summary>
    /// Set once tonight's noticed bonus has been applied, so it applies at most once per night.
    /// </summary>
    private bool bonusRolled;
    /// <summary>
    /// The count is sent to the server when it changes, or every 60 s otherwise.
    /// </summary>
    private float reportTimer;
    private int lastReported = -1;

    /// <summary>Breath warning window.</summary>
    public bool Warning => HuntAt > 0f && Time.time >= HuntAt - HufsaConfig.NightHuntWarning.Value;
    /// <summary>Breath warning window as a 0..1 drive (0 while quiet).</summary>
    public float Warning01 => HuntAt > 0f
        ? Mathf.Clamp01(1f - (HuntAt - Time.time) / Mathf.Max(1f, HufsaConfig.NightHuntWarning.Value))
        : 0f;

    private void Awake() => Instance = this;

    /// <summary>Registers "Hufsa_DreadReset": the server tells this client a Hufsa got you.</summary>
    internal static void RegisterRpcs()
    {
        // The handler ignores the sender id and does nothing when no instance exists.
        ZRoutedRpc.instance.Register(RpcDreadReset, new System.Action<long>(_ => Instance?.OnHunted()));
    }

    private void Update()
    {
        Player p = Player.m_localPlayer;
        // Without a local player the loaded state is forgotten, so whichever player appears next
        // is loaded fresh.
        if (!p) { loadedFor = null; return; }
        if (p != loadedFor) Load(p);
        UpdateNight(p);
        reportTimer -= Time.deltaTime;
        if (Count != lastReported || reportTimer <= 0f) Report();
    }

    private void Load(Player p)
    {
        loadedFor = p;
        // Recognition is its own custom-data field; the old key is carried over and removed.
        const string OldRelicKey = "groke_dread";
        // If only the other key holds a count, it is copied under CountKey; both stray keys are
        // then removed on every load.
        if (!p.m_customData.ContainsKey(CountKey) && p.m_customData.TryGetValue(OldRelicKey, out string migrated))
            p.m_customData[CountKey] = migrated; // one-time carry-over from the development name
        p.m_customData.Remove(OldRelicKey);
        p.m_customData.Remove("hufsa_dread_day");
        // Missing or unparsable values fall back to defaults; the count is capped at
        // FamiliarityCap and Encounters is raised to at least Count.
        Count = Mathf.Min(GetInt(p, CountKey, 0), FamiliarityCap);
        Encounters = Mathf.Max(GetInt(p, EncountersKey, 0), Count); // recognition already counts as noticing it
        Hunts = GetInt(p, HuntsKey, 0);
        huntDay = GetInt(p, HuntDayKey, -1);
        QuietNights = GetInt(p, QuietKey, 0);
        RestNights = GetInt(p, RestKey, 0);
        lastNight = GetInt(p, NightKey, -1);
        // Per-night state is not saved and starts clean for the newly loaded player.
        wasNight = false; HuntAt = -1f; NoticedTonight = bonusRolled = false; lastReported = -1;
    }

    private static int GetInt(Player p, string key, int fallback)
        => p.m_customData.TryGetValue(key, out string v) && int.TryParse(v, out int n) ? n : fallback;

    /// <summary>Writes the counters into the player's custom data.</summary>
    private void Save()
    {
        // Nothing is written before a player has been loaded.
        if (!loadedFor) return;
        var d = loadedFor.m_customData;
        d[CountKey] = Count.ToString();
        d[EncountersKey] = Encounters.ToString();
        d[HuntsKey] = Hunts.ToString();
        d[HuntDayKey] = huntDay.ToString();
        d[QuietKey] = QuietNights.ToString();
        d[RestKey] = RestNights.ToString();
        d[NightKey] = lastNight.ToString();
    }

    /// <summary>
    /// Day 0 when the environment manager is absent.
    /// </summary>
    private static int Today() => EnvMan.instance ? EnvMan.instance.GetDay() : 0;

    /// <summary>Counts a noticed Hufsa; true the first time this character notices one.</summary>
    public bool Notice()
    {
        // Encounters keeps growing past the cap while Count stops at six; the result is true only
        // when Encounters was zero before this call.
        bool first = Encounters == 0;
        Encounters++;
        Count = Mathf.Min(Count + 1, FamiliarityCap);
        if (EnvMan.IsNight()) NoticedTonight = true;
        Save();
        HufsaPlugin.Log.LogInfo($"Watcher noticed ({Encounters} so far" + (first ? ", the first: it won't hunt you" : "") + ")");
        return first;
    }

    /// <summary>The night spent on you: familiarity cleared, a night or two of rest, and it builds again.</summary>
    public void OnHunted()
    {
        // Clears any scheduled hunt and the build-up; RestNights comes from config, with negatives
        // treated as zero.
        HuntAt = -1f;
        Count = 0;
        QuietNights = 0;
        RestNights = Mathf.Max(0, HufsaConfig.NightHuntRestNights.Value);
        if (huntDay != Today()) { Hunts++; huntDay = Today(); } // counts once per day
        Save();
    }

    /// <summary>
    /// Sets counters directly; negatives become zero and Count is left as it is.
    /// </summary>
    public void SetState(int hunts, int quiet, int rest, int encounters)
    {
        Hunts = Mathf.Max(0, hunts);
        QuietNights = Mathf.Max(0, quiet);
        RestNights = Mathf.Max(0, rest);
        Encounters = Mathf.Max(0, encounters);
        Save();
    }

    /// <summary>Schedules the night hunt `seconds` from now.</summary>
    public void ScheduleIn(float seconds) => HuntAt = Time.time + Mathf.Max(0f, seconds);

    /// <summary>
    /// Base plus per-quiet-night growth plus the optional noticed bonus, capped: with Base 0.1,
    /// 0.05 per night and 3 quiet nights this gives 0.25, unless Cap is lower.
    /// </summary>
    private float Chance(bool noticed) => Mathf.Min(HufsaConfig.NightHuntCap.Value,
        HufsaConfig.NightHuntBase.Value + QuietNights * HufsaConfig.NightHuntPerQuietNight.Value + (noticed ? HufsaConfig.NightHuntNoticedBonus.Value : 0f));

    /// <summary>The night hunt unlocks at the first real hunt: before that the nights are just nights.</summary>
    public bool NightHuntsUnlocked => Hunts > 0;

    private void UpdateNight(Player p)
    {
        if (!EnvMan.instance) return;
        bool night = EnvMan.IsNight();
        // Nightfall is acted on the frame night begins; at daybreak an unfired hunt is dropped
        // along with tonight's flags.
        if (night && !wasNight) OnNightfall();
        if (!night && wasNight) { HuntAt = -1f; warnedBreath = NoticedTonight = bonusRolled = false; }
        wasNight = night;

        if (HuntAt < 0f || !night) return;
        // The breath plays once per scheduled hunt, from 12 m behind the camera (or at the player
        // without one), at 45% of the configured volume and a slightly lowered pitch.
        if (Warning && !warnedBreath)
        {
            warnedBreath = true;
            var cam = GameCamera.instance ? GameCamera.instance.transform : null;
            HufsaSoundBank.PlayFrom(cam ? cam.position - cam.forward * 12f : p.transform.position,
                HufsaSoundBank.Pick(HufsaSoundBank.Breaths), HufsaConfig.BreathVolume.Value * 0.45f, Random.Range(0.9f, 0.98f));
        }
        if (Time.time < HuntAt) return;
        // A blocked hunt is pushed back 60 s and the breath is re-armed.
        if (!HufsaHuntState.IsHuntable(p) || p.IsDead() || HufsaEntity.AnyHunterLoaded()) { HuntAt = Time.time + 60f; warnedBreath = false; return; } // mid-boss fights etc: later
        HuntAt = -1f; warnedBreath = false;
        // The server carries out the hunt.
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcNightHunt);
        HufsaPlugin.Log.LogInfo("Night hunt: it comes for you");
        // The local tally is reset at once, without waiting for the server.
        OnHunted();
    }

    private void OnNightfall()
    {
        int day = Today();
        // A second nightfall on the same day is ignored, so the roll happens once per day.
        if (day == lastNight) return;
        lastNight = day;
        NoticedTonight = bonusRolled = false; HuntAt = -1f;
        TonightChance = 0f;
        // Still saves, so lastNight is remembered even when no roll happens.
        if (!NightHuntsUnlocked || !HufsaConfig.HunterEnabled.Value) { Save(); return; }
        if (RestNights > 0)
        {
            // A rest night is used up without a roll and without counting as quiet.
            RestNights--;
            HufsaPlugin.Log.LogInfo($"Night {day}: resting from it ({RestNights} more)");
            Save();
            return;
        }
        TonightChance = Chance(false);
        bool comes = Random.value < TonightChance;
        HufsaPlugin.Log.LogInfo($"Night {day}: {TonightChance:P0} it comes ({QuietNights} quiet nights): {(comes ? "it will" : "not tonight")}");
        // QuietNights grows after the roll whether or not a hunt was drawn; OnHunted sets it back
        // to zero.
        QuietNights++;
        // The hunt lands between 30 s and 60% of the estimated night after nightfall: with an 1800
        // s day the night is 540 s, so 30 to 324 s in.
        if (comes) HuntAt = Time.time + Random.Range(30f, NightSeconds() * 0.6f);
        Save();
    }

    private static float NightSeconds()
    {
        // Night is estimated as 30% of the day length, never under 120 s, or 400 s without an
        // environment manager.
        return EnvMan.instance ? Mathf.Max(120f, EnvMan.instance.m_dayLengthSec * 0.3f) : 400f;
    }

    /// <summary>A noticed Watcher left at night: tonight's chance gets the noticed bonus once, and a coming
    /// hunt is moved to a few minutes from now.</summary>
    public void WatcherLeftNoticed()
    {
        // Applies only on an unlocked, non-rest night whose nightfall roll has already run today.
        if (!EnvMan.IsNight() || !NightHuntsUnlocked || RestNights > 0 || lastNight != Today()) return;
        if (!bonusRolled)
        {
            bonusRolled = true;
            // The extra draw is scaled so tonight's overall chance becomes after: with 0.2 before
            // and 0.3 after the draw is 0.1/0.8 = 0.125, and 0.2 + 0.8 × 0.125 = 0.3. A hunt
            // already scheduled counts as certain, so nothing more is drawn.
            float before = HuntAt > 0f ? 1f : TonightChance;
            float after = Mathf.Min(HufsaConfig.NightHuntCap.Value, TonightChance + HufsaConfig.NightHuntNoticedBonus.Value);
            float chance = before >= 1f ? 0f : Mathf.Clamp01((after - before) / (1f - before));
            TonightChance = Mathf.Max(TonightChance, after);
            // Any positive value marks a hunt as pending; the next line sets its actual time.
            if (HuntAt < 0f && Random.value < chance) HuntAt = 1f;
        }
        // Any pending hunt, new or old, is moved to 1 to 5 minutes from now.
        if (HuntAt > 0f) HuntAt = Time.time + Random.Range(60f, 300f);
    }

    private void Report()
    {
        // Without RPCs nothing is sent and lastReported stays unchanged, so the send is tried
        // again next frame.
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcDread, Count);
        lastReported = Count; reportTimer = 60f;
    }
}
