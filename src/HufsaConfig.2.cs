/*
 * Holds every tunable setting of the mod as a static BepInEx ConfigEntry and binds them all in one
 * Bind call, which has to run before any field is read because each field is null until then. Bind
 * files the entries under six numbered sections, "1 - Spawning" to "6 - Audio". Sections 1 to 4 go
 * through Synced, which tags each entry as admin-only; the sighting-message switch and every
 * visual and audio entry are bound plainly. The field names are only code-side handles: the
 * section and key strings passed to Bind identify each value in the config file, and several of
 * those keys differ from the field names.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Hufsa;

/// <summary>
/// Because the fields hold ConfigEntry objects rather than copied values, code that reads .Value,
/// such as the console command, gets the setting as it stands at that moment.
/// </summary>
internal static class HufsaConfig
{
    // ---- spawning -------------------------------------------------------
    public static ConfigEntry<float> SpawnCheckInterval;
    /// <summary>
    /// Testing switch. Its description says it overrides chances and cooldowns at nightfall, so it
    /// defaults to false.
    /// </summary>
    public static ConfigEntry<bool> ForceEveryNight;
    public static ConfigEntry<bool> DeepNorthDaytime;
    public static ConfigEntry<bool> WatcherEnabled;
    public static ConfigEntry<float> WatcherChance;
    public static ConfigEntry<float> WatcherCooldown;
    /// <summary>
    /// Applies per sighting, so its effect grows with the sighting count that the console "dread"
    /// subcommand shows and sets.
    /// </summary>
    public static ConfigEntry<float> WatcherEscalation;
    /// <summary>
    /// The console command prints this as the denominator of the sighting count. With the default
    /// 6, a count of 6/6 means a hunt is due on the next night the player can be hunted.
    /// </summary>
    public static ConfigEntry<int> SightingsForHunt;
    /// <summary>
    /// Measured in in-game days, unlike the cooldowns, which are in seconds or real minutes.
    /// </summary>
    public static ConfigEntry<int> DreadDecayDays;
    public static ConfigEntry<float> SightSeconds;
    public static ConfigEntry<bool> DreadMessages;
    /// <summary>
    /// Two fields declared on one line. Bind gives them the keys WatcherSpawnMinDistanceFar and
    /// WatcherSpawnMaxDistanceFar, not names matching the fields.
    /// </summary>
    public static ConfigEntry<float> WatcherMinDistance, WatcherMaxDistance;
    public static ConfigEntry<bool> HunterEnabled;
    public static ConfigEntry<float> HunterChance;
    public static ConfigEntry<float> HunterCooldownMinutes;
    /// <summary>
    /// Bound with empty descriptions. The defaults place a Hunter 45 to 65 m away.
    /// </summary>
    public static ConfigEntry<float> HunterMinDistance, HunterMaxDistance;

    // ---- watcher --------------------------------------------------------
    public static ConfigEntry<float> WatcherVanishDistance;
    public static ConfigEntry<float> WatcherLifetime;
    public static ConfigEntry<int> WatcherBlinks;
    public static ConfigEntry<float> WatcherLookAwaySeconds;
    public static ConfigEntry<bool> WatcherHidesBehindCover;
    /// <summary>
    /// Bind stores these as raw comma-separated strings and does not check the biome or weather
    /// names in them.
    /// </summary>
    public static ConfigEntry<string> WatcherDayBiomes, WatcherBadWeatherBiomes, BadWeatherKeywords;
    /// <summary>
    /// The defaults put a low-visibility Watcher 40 to 60 m away and let the player get to 18 m
    /// before it leaves. The normal values are 60 to 95 m and 35 m.
    /// </summary>
    public static ConfigEntry<float> LowVisibilityMinDistance, LowVisibilityMaxDistance, LowVisibilityVanishDistance;
    /// <summary>
    /// A probability from 0 to 1 for each look-away. At the default 0.5, about half of all
    /// look-aways make the Watcher vanish instead of moving.
    /// </summary>
    public static ConfigEntry<float> LookAwayVanishChance;

    public static ConfigEntry<string> WoodedBiomes;
    public static ConfigEntry<string> DenseBiomes;
    /// <summary>
    /// Used only in DenseBiomes. Elsewhere, per its description, one blocked view is enough to make
    /// it vanish.
    /// </summary>
    public static ConfigEntry<int> DenseCoverBlocks;
    public static ConfigEntry<float> RetargetAfterDeathRadius;
    /// <summary>
    /// Seconds until a replacement Watcher arrives, 30 by default. Its description says this only
    /// happens while it is still Watcher time.
    /// </summary>
    public static ConfigEntry<float> RespawnAfterVanish;

    // ---- hunter ---------------------------------------------------------
    public static ConfigEntry<float> HunterSpeed;
    public static ConfigEntry<float> HunterCloseDistance;
    /// <summary>
    /// Tuned as a set: HunterSpeed applies within CloseDistance, SpeedScale sets how fast the speed
    /// grows beyond that distance, and MaxSpeed is the ceiling.
    /// </summary>
    public static ConfigEntry<float> HunterSpeedScale;
    public static ConfigEntry<float> HunterMaxSpeed;
    public static ConfigEntry<float> WarningDistance;
    public static ConfigEntry<float> ClimbSpeed;
    public static ConfigEntry<float> WaterSpeedFactor;
    /// <summary>
    /// The three Lunge fields are bound under the keys RushSpeed, RushSeconds and RushStopDistance.
    /// </summary>
    public static ConfigEntry<float> LungeSpeed;
    public static ConfigEntry<float> LungeSeconds;
    public static ConfigEntry<float> LungeStopDistance;
    public static ConfigEntry<float> RushEaseOut;
    /// <summary>
    /// A quicker exit than SafeSeconds: with the defaults, 10 s stuck within 7 m of the shelter
    /// instead of 60 s overall.
    /// </summary>
    public static ConfigEntry<float> SafeCloseDistance, SafeCloseSeconds;
    /// <summary>
    /// Declared under the hunter heading but bound in "1 - Spawning". Only the section string in
    /// Bind decides where an entry appears, not where the field sits here.
    /// </summary>
    public static ConfigEntry<bool> WatcherEveryNight;
    public static ConfigEntry<float> WatcherGuaranteeWithin;
    public static ConfigEntry<float> WatcherVanishDense;
    public static ConfigEntry<float> SpottedFadeSeconds;
    /// <summary>
    /// Also bound in "2 - Watcher". 0.33333334f is one third in float, so the middle third of the
    /// screen width counts as looking at it.
    /// </summary>
    public static ConfigEntry<float> SightScreenWidth, SightRange;
    /// <summary>
    /// Bound in "1 - Spawning" with defaults of 125 to 170 m. Per its description, sightings pull
    /// this in to about half, roughly 62 to 85 m, before a hunt.
    /// </summary>
    public static ConfigEntry<float> OpenSpawnMinDistance, OpenSpawnMaxDistance;
    public static ConfigEntry<float> SafeSeconds;
    /// <summary>
    /// Bound under the key "FollowWhenLost". FollowDelay, keyed FollowDelaySeconds, defaults to 20
    /// s and has an empty description.
    /// </summary>
    public static ConfigEntry<bool> FollowThroughPortals;
    public static ConfigEntry<float> FollowDelay;

    // ---- aura -------------------------------------------------------------
    public static ConfigEntry<float> ColdRadius;
    /// <summary>
    /// The default radii nest: cold 80 m, regen stop 20 m, drain 10 m, catch 2.2 m. Bind does not
    /// check that this order holds after a user edits them.
    /// </summary>
    public static ConfigEntry<float> StaminaRegenStopRadius;
    public static ConfigEntry<float> StaminaDrainRadius;
    public static ConfigEntry<float> CatchRadius;
    public static ConfigEntry<float> AuraCurve;
    public static ConfigEntry<float> MaxSlow;
    public static ConfigEntry<float> SlowCurve;
    public static ConfigEntry<float> StaminaDrain;
    public static ConfigEntry<float> ApproachMultiplier;
    public static ConfigEntry<float> FireQuenchBeyondCold;

    // ---- visuals ----------------------------------------------------------
    public static ConfigEntry<bool> WeatherEnabled;
    /// <summary>
    /// The environment name is stored as a plain string; nothing here checks that the game has an
    /// environment by that name.
    /// </summary>
    public static ConfigEntry<string> WeatherEnvironment;
    public static ConfigEntry<bool> WatcherFog;
    /// <summary>
    /// An integer threshold, 4 by default, where 0 means the fog comes regardless of sightings.
    /// </summary>
    public static ConfigEntry<int> WatcherFogFromSightings;
    /// <summary>
    /// With the defaults, the fog rolls in over 15 s and stays 240 s after the last Watcher has
    /// gone.
    /// </summary>
    public static ConfigEntry<float> WatcherFogLinger;
    public static ConfigEntry<float> WeatherFade;
    public static ConfigEntry<float> FogGlow;
    public static ConfigEntry<bool> FoliageFrostEnabled;
    public static ConfigEntry<float> WatcherFrostRadius, FrostStrength;
    /// <summary>
    /// The config file stores the Color as text. The default uses Unity's three-component
    /// constructor, so alpha is 1.
    /// </summary>
    public static ConfigEntry<Color> FrostColor;
    public static ConfigEntry<string> MildBiomes;
    public static ConfigEntry<float> WatcherGlow, HunterGlow;
    public static ConfigEntry<float> MildFrostFactor;
    /// <summary>
    /// Each Far value is larger than its Near value: with the defaults, the Watcher's grin fades in
    /// between 80 and 40 m, and the pupils and nose between 22 and 6 m.
    /// </summary>
    public static ConfigEntry<float> FaceRevealNear, FaceRevealFar, SmileRevealNear, SmileRevealFar;
    public static ConfigEntry<float> HunterSmileRevealNear, HunterSmileRevealFar, HemSway;
    public static ConfigEntry<bool> TrailEnabled;
    public static ConfigEntry<float> TrailLifetime, FootprintSize;

    // ---- audio ------------------------------------------------------------
    public static ConfigEntry<float> AudioVolume, AudioRange;
    public static ConfigEntry<bool> SoundsEnabled;
    public static ConfigEntry<float> VoiceVolume, MoveVolume, BreathVolume, DespawnVolume;

    /// <summary>
    /// Call this once with the plugin's ConfigFile before any field is read. Every entry gets its
    /// section, key, default and description here.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        // Every numeric entry in this file is bound without an allowed range, so a user can save
        // negative or zero values that Bind does not clamp.
        SpawnCheckInterval = Synced(cfg, "1 - Spawning", "CheckInterval", 30f, "Seconds between server spawn rolls per player.");
        ForceEveryNight = Synced(cfg, "1 - Spawning", "TestForceEveryNight", false, "TESTING: when night falls, always start a hunt (or Watchers if hunts are off), ignoring chances and cooldowns.");
        DeepNorthDaytime = Synced(cfg, "1 - Spawning", "DeepNorthDaytime", true, "Allow Hufsa to appear during the day in the Deep North.");

        WatcherEnabled = Synced(cfg, "1 - Spawning", "WatcherEnabled", true, "Enable the distant staring Hufsa.");
        // With the default 30 s CheckInterval, this gives two rolls a minute, each at 8% before
        // escalation. These rolls come on top of the nightly guaranteed Watcher.
        WatcherChance = Synced(cfg, "1 - Spawning", "WatcherChanceEachRoll", 0.08f,
            "Chance per roll (every CheckInterval) that a Watcher appears, on top of the one guaranteed per night.");
        WatcherEveryNight = Synced(cfg, "1 - Spawning", "WatcherEveryNight", true,
            "Every player gets at least one Watcher each night (where a Watcher can appear), at a random time early in the night.");
        WatcherGuaranteeWithin = Synced(cfg, "1 - Spawning", "WatcherGuaranteeWithinSeconds", 240f,
            "The guaranteed Watcher comes at a random moment within this many seconds after nightfall.");
        WatcherCooldown = Synced(cfg, "1 - Spawning", "WatcherMinSecondsBetween", 300f, "Minimum seconds between Watchers for the same player.");
        WatcherEscalation = Synced(cfg, "1 - Spawning", "WatcherEscalation", 0.5f,
            "Each sighting a player has makes Watchers this much more likely (0.5 = +50% per sighting), sooner and closer.");
        SightingsForHunt = Synced(cfg, "1 - Spawning", "SightingsBeforeHunt", 6,
            "After this many real sightings of a Watcher, Hufsa hunts that player on the next night they can be hunted.");
        DreadDecayDays = Synced(cfg, "1 - Spawning", "SightingDecayDays", 2,
            "One sighting is forgotten after this many in-game days without seeing one.");
        // Its description asks for this to stay above VanishDistanceOpen (defaults 60 against 35
        // m). Bind does not enforce it.
        WatcherMinDistance = Synced(cfg, "1 - Spawning", "WatcherSpawnMinDistanceFar", 60f, "Closest a Watcher appears (m). Keep it above VanishDistanceOpen.");
        WatcherMaxDistance = Synced(cfg, "1 - Spawning", "WatcherSpawnMaxDistanceFar", 95f, "Furthest a Watcher appears (m) among trees.");
        OpenSpawnMinDistance = Synced(cfg, "1 - Spawning", "OpenSpawnMinDistanceFar", 125f, "On open land (no trees within 30 m) it appears this far away (m) or more; scales with how open it is.");
        OpenSpawnMaxDistance = Synced(cfg, "1 - Spawning", "OpenSpawnMaxDistanceFar", 170f, "...and at most this far. Each sighting brings the next one closer, down to about half before a hunt.");
        HunterEnabled = Synced(cfg, "1 - Spawning", "HunterEnabled", true, "Enable the hunting Hufsa.");
        // The default 0 means hunts never start at random and only follow enough Watcher
        // sightings.
        HunterChance = Synced(cfg, "1 - Spawning", "RandomHuntChance", 0f,
            "Chance per roll of a hunt with no warning. 0 = hunts only come after enough Watcher sightings.");
        // Measured in real minutes, while WatcherCooldown is in seconds: 300 s is 5 minutes,
        // against 20 minutes here.
        HunterCooldownMinutes = Synced(cfg, "1 - Spawning", "HunterCooldownMinutes", 20f, "Minimum real minutes between Hunter spawns.");
        HunterMinDistance = Synced(cfg, "1 - Spawning", "HunterMinDistance", 45f, "");
        HunterMaxDistance = Synced(cfg, "1 - Spawning", "HunterMaxDistance", 65f, "");

        WatcherVanishDistance = Synced(cfg, "2 - Watcher", "VanishDistanceOpen", 35f, "It leaves when a player comes this close (m) across open ground (nothing between you).");
        WatcherVanishDense = Synced(cfg, "2 - Watcher", "VanishDistanceDense", 14f, "...and this close (m) when trees and rocks stand between you (4 or more). In between, it scales.");

        // The default is 0.2 s, and 0 keeps the Watcher in place after it has been spotted.
        SpottedFadeSeconds = Synced(cfg, "2 - Watcher", "FadeAfterSpottedDelay", 0.2f, "Once you have really spotted it, it fades away this many seconds later (0 = stays).");
        WatcherLifetime = Synced(cfg, "2 - Watcher", "LifetimeSeconds", 180f, "The Watcher vanishes after this long.");
        WatcherBlinks = Synced(cfg, "2 - Watcher", "Blinks", 3,
            "Times the Watcher moves somewhere else (just outside your view, a little closer) when you look away, before it leaves for good.");
        WatcherLookAwaySeconds = Synced(cfg, "2 - Watcher", "LookAwaySeconds", 1.2f,
            "How long you must look away (after having seen it) before it moves or leaves.");
        // Defaults to false. Walking up to the Watcher still makes it leave through the vanish
        // distances.
        WatcherHidesBehindCover = Synced(cfg, "2 - Watcher", "VanishWhenViewBlocked", false,
            "If a tree, rock or building blocks your view of it while you are within 70 m, it is gone when you look again. "
            + "Off by default: it tended to vanish before you could properly look at it. Walking up to it still makes it leave.");
        SightSeconds = Synced(cfg, "2 - Watcher", "SightSecondsRequired", 0.5f,
            "How long it must be in the middle of your screen, with nothing in the way, to count as a sighting.");
        SightScreenWidth = Synced(cfg, "2 - Watcher", "SightScreenWidth", 0.33333334f,
            "How much of the screen's width, around the centre, counts as looking at it (0.33 = the middle third).");
        SightRange = Synced(cfg, "2 - Watcher", "SightRange", 180f, "Furthest away (m) a sighting can count.");
        // Bound plainly, not through Synced, so it carries no admin-only tag and each player can
        // set it.
        DreadMessages = cfg.Bind("2 - Watcher", "SightingMessages", true, "Show a quiet line of text (top left) when you spot a Watcher, growing more ominous as a hunt nears.");

        WatcherDayBiomes = Synced(cfg, "2 - Watcher", "DayBiomesAnyWeather", "Swamp,Mountain,Mistlands,DeepNorth",
            "Biomes where the Watcher may also appear by day, in any weather. It never appears in the Ashlands.");
        WatcherBadWeatherBiomes = Synced(cfg, "2 - Watcher", "DayBiomesBadWeather", "Meadows,BlackForest,Plains",
            "Biomes where the Watcher may appear by day only in storm or fog.");
        BadWeatherKeywords = Synced(cfg, "2 - Watcher", "BadWeatherKeywords", "storm,thunder,mist,fog",
            "A weather counts as storm or fog when its name contains one of these (console: 'hufsa weather' shows the current one).");
        LowVisibilityMinDistance = Synced(cfg, "2 - Watcher", "LowVisibilityMinDistance", 40f, "In low visibility (the Mistlands, or daytime storm/fog anywhere) it stands a bit closer than usual.");
        LowVisibilityMaxDistance = Synced(cfg, "2 - Watcher", "LowVisibilityMaxDistance", 60f, "");
        LowVisibilityVanishDistance = Synced(cfg, "2 - Watcher", "LowVisibilityVanishDistance", 18f, "In low visibility you can get this close before it leaves.");
        WoodedBiomes = Synced(cfg, "2 - Watcher", "WoodedBiomes", "Meadows,BlackForest,Swamp,Mistlands",
            "Biomes where the Watcher only stands between trees or on a hilltop. Elsewhere any spot you can see it from will do.");
        DenseBiomes = Synced(cfg, "2 - Watcher", "DenseBiomes", "Swamp,Mistlands",
            "Biomes so full of trees and roots that cover blocks your view all the time.");
        // An integer count of blocked views, 4 by default. Looking away is counted separately and
        // is not affected.
        DenseCoverBlocks = Synced(cfg, "2 - Watcher", "DenseCoverBlocks", 4,
            "In dense biomes it only vanishes after cover has blocked your view this many times (elsewhere: once). Looking away still counts as normal.");
        LookAwayVanishChance = Synced(cfg, "2 - Watcher", "LookAwayVanishChance", 0.5f,
            "Each time you look away, the chance it is simply gone instead of moving somewhere else.");
        RespawnAfterVanish = Synced(cfg, "2 - Watcher", "RespawnAfterVanishSeconds", 30f,
            "When it vanishes because you looked away or hid behind cover, a new Watcher comes back for you after this long (if it's still Watcher time).");

        HunterSpeed = Synced(cfg, "3 - Hunter", "CloseSpeed", 1.9f, "Glide speed when close (player walk is ~1.6, run ~7).");
        HunterCloseDistance = Synced(cfg, "3 - Hunter", "CloseDistance", 15f, "Within this distance (m) it glides at the slow Speed.");
        // Worked example from the description's formula with defaults 1.9 m/s, 15 m and 40: at 55
        // m the speed is 1.9 × e^1 ≈ 5.2 m/s, and at 75 m it is 1.9 × e^1.5 ≈ 8.5, which is above
        // the 5.5 MaxSpeed top speed.
        HunterSpeedScale = Synced(cfg, "3 - Hunter", "SpeedScale", 40f, "Beyond CloseDistance its speed grows exponentially: Speed x e^((distance - CloseDistance) / SpeedScale). Lower = faster catch-up.");
        HunterMaxSpeed = Synced(cfg, "3 - Hunter", "MaxSpeed", 5.5f, "Top speed (m/s). A fresh player runs ~7, so you can pull away while your stamina lasts, but not by walking.");
        // Per its description, this only decides who is warned when a Hunter appears. It does not
        // end a hunt.
        WarningDistance = Synced(cfg, "3 - Hunter", "WarningDistance", 110f,
            "Players within this distance (m) of a Hunter when it appears get the \"Someone is hunting you!\" warning. Distance never ends a hunt: if you outrun it, it comes after you again (FollowDelaySeconds).");
        LungeSpeed = Synced(cfg, "3 - Hunter", "RushSpeed", 11f, "When the Watcher you kept seeing turns on you, it bursts at you this fast (m/s; a running player does ~7).");
        LungeSeconds = Synced(cfg, "3 - Hunter", "RushSeconds", 1.2f, "How long the burst lasts at full speed.");
        RushEaseOut = Synced(cfg, "3 - Hunter", "RushEaseOutSeconds", 2.5f, "How long it takes to ease smoothly from the rush back into the normal chase.");
        LungeStopDistance = Synced(cfg, "3 - Hunter", "RushStopDistance", 25f, "It stops rushing once this close (m), so the burst can't carry it all the way to you.");
        WaterSpeedFactor = Synced(cfg, "3 - Hunter", "WaterSpeedFactor", 0.6f, "Its speed while gliding across rivers and lakes, as a fraction of its chase speed (the swamp is full of water).");
        ClimbSpeed = Synced(cfg, "3 - Hunter", "ClimbSpeed", 0.7f, "How fast (m/s) it climbs up rocks, cliffs and steep slopes after you. Slow, so you have time to think.");
        // Per its description, every player must be sheltered for the full 60 s by default. The
        // Hunter then leaves, or goes after another player if there is one.
        SafeSeconds = Synced(cfg, "3 - Hunter", "SafePlaceSeconds", 60f, "Shelter is the only way out: if everyone is indoors, in bed, in a dungeon, on a boat or at sea for this long, it leaves (and goes after another player if there is one).");
        SafeCloseDistance = Synced(cfg, "3 - Hunter", "SafeCloseDistance", 7f, "...or sooner: if it has come right up to the shelter (within this many m) and can't get closer...");
        SafeCloseSeconds = Synced(cfg, "3 - Hunter", "SafeCloseSeconds", 10f, "...for this many seconds.");
        FollowThroughPortals = Synced(cfg, "3 - Hunter", "FollowWhenLost", true, "If it loses you (you outran it, or used a portal), it comes for you again after FollowDelaySeconds.");
        FollowDelay = Synced(cfg, "3 - Hunter", "FollowDelaySeconds", 20f, "");
        RetargetAfterDeathRadius = Synced(cfg, "3 - Hunter", "RetargetAfterDeathRadius", 1000f,
            "When its prey dies, it goes after another player within this distance (m) of where they died; otherwise the hunt ends.");

        ColdRadius = Synced(cfg, "4 - Aura", "ColdRadius", 80f, "Outer cold: snow weather, frost, slow and reduced stamina regen.");
        StaminaRegenStopRadius = Synced(cfg, "4 - Aura", "StaminaRegenStopRadius", 20f,
            "Stamina regen slows across the cold radius and stops completely within this distance (m).");
        StaminaDrainRadius = Synced(cfg, "4 - Aura", "StaminaDrainRadius", 10f, "Within this distance (m) stamina is drained.");
        // The smallest of the aura radii, measured from the Hunter's centre. Per its description,
        // it is the only way the Hunter harms a player.
        CatchRadius = Synced(cfg, "4 - Aura", "CatchRadius", 2.2f, "If the Hunter gets this close (m, from its centre) it catches you and you die. It never hurts you otherwise.");
        AuraCurve = Synced(cfg, "4 - Aura", "Curve", 1.5f, "Higher = effects ramp up later / closer.");
        MaxSlow = Synced(cfg, "4 - Aura", "MaxSlow", 0.7f, "Walk, jog and sprint slow at point blank (0.7 = -70%), scaled over the cold radius.");
        SlowCurve = Synced(cfg, "4 - Aura", "SlowCurve", 1f, "1 = slows steadily from the edge of the cold to point blank; higher = mostly when close.");
        StaminaDrain = Synced(cfg, "4 - Aura", "StaminaDrainPerSec", 12f, "Stamina drained per second at point blank.");
        ApproachMultiplier = Synced(cfg, "4 - Aura", "ApproachMultiplier", 2f, "Stamina drain multiplier while moving toward Hufsa.");
        // With the defaults, fires go out within 80 + 10 = 90 m. Its description says -1 turns
        // this off.
        FireQuenchBeyondCold = Synced(cfg, "4 - Aura", "FireQuenchBeyondCold", 10f, "Fires go out (like in rain) everywhere in the cold radius plus this many metres. -1 = off.");

        // Every entry from here to the end uses plain cfg.Bind, so none of the visual or audio
        // settings is tagged admin-only.
        WeatherEnabled = cfg.Bind("5 - Visuals", "WeatherEnabled", true, "Force snowy weather while inside the Hunter's cold radius.");
        WeatherEnvironment = cfg.Bind("5 - Visuals", "WeatherEnvironment", "Snow", "Environment name to force (e.g. Snow, SnowStorm, Twilight_Snow).");
        WatcherFog = cfg.Bind("5 - Visuals", "WatcherFog", true,
            "While a Watcher is about, bring the biome's own fog (where the biome has a misty weather).");
        WatcherFogFromSightings = cfg.Bind("5 - Visuals", "WatcherFogFromSightings", 4,
            "...once you have this many sightings (dread). 0 = always.");
        WeatherFade = cfg.Bind("5 - Visuals", "WeatherFadeSeconds", 15f,
            "How slowly Hufsa's fog and snow roll in and lift again (seconds), like the game's own weather changes but longer.");
        WatcherFogLinger = cfg.Bind("5 - Visuals", "WatcherFogLingerSeconds", 240f,
            "The fog stays this long after the last Watcher has gone, so it doesn't flicker on and off as Watchers come and go.");
        FogGlow = cfg.Bind("5 - Visuals", "SilhouetteGlowInFog", 0.1f,
            "How much of the silhouette glow is left in misty or foggy weather (1 = all, 0 = none): in fog the glow would give Hufsa away.");
        FoliageFrostEnabled = cfg.Bind("5 - Visuals", "FoliageFrostEnabled", true, "Tint nearby trees, bushes and rocks frosty.");
        WatcherFrostRadius = cfg.Bind("5 - Visuals", "WatcherFrostRadius", 14f, "");
        FrostStrength = cfg.Bind("5 - Visuals", "FrostStrength", 0.75f, "0-1 how strongly vegetation is tinted.");
        FrostColor = cfg.Bind("5 - Visuals", "FrostColor", new Color(0.82f, 0.9f, 1f), "");
        WatcherGlow = cfg.Bind("5 - Visuals", "WatcherSilhouetteGlow", 0.45f, "Faint glow along the Watcher's outline, fading inward (0 = off).");
        HunterGlow = cfg.Bind("5 - Visuals", "HunterSilhouetteGlow", 0.45f, "Faint glow along the Hunter's outline, fading inward (0 = off).");
        MildBiomes = cfg.Bind("5 - Visuals", "MildBiomes", "Meadows,BlackForest",
            "Biomes where Hufsa brings no snowfall (no falling snow around it, no snowy weather) and less frost.");
        MildFrostFactor = cfg.Bind("5 - Visuals", "MildFrostFactor", 0.4f,
            "How strong the frost on plants and the frozen trail is in the mild biomes (1 = same as elsewhere).");
        // Bound before the matching Near value. This and the Watcher's default distances decide
        // where the grin begins to show.
        SmileRevealFar = cfg.Bind("5 - Visuals", "WatcherSmileRevealFar", 80f, "Watcher: distance (m) where the grin starts fading in. It stands 60-100 m away and leaves at ~25 m.");
        SmileRevealNear = cfg.Bind("5 - Visuals", "WatcherSmileRevealNear", 40f, "Watcher: distance (m) where the grin is fully visible.");
        HunterSmileRevealFar = cfg.Bind("5 - Visuals", "HunterSmileRevealFar", 60f, "Hunter: distance (m) where the grin starts fading in.");
        HunterSmileRevealNear = cfg.Bind("5 - Visuals", "HunterSmileRevealNear", 25f, "Hunter: distance (m) where the grin is fully visible.");
        FaceRevealFar = cfg.Bind("5 - Visuals", "FaceRevealFar", 22f, "Distance (m) where the pupils and nose start to appear.");
        FaceRevealNear = cfg.Bind("5 - Visuals", "FaceRevealNear", 6f, "Distance (m) where the pupils and nose are fully visible.");
        HemSway = cfg.Bind("5 - Visuals", "HemMovement", 1f, "How much the hem moves while the Hunter glides (0 = stiff).");
        TrailEnabled = cfg.Bind("5 - Visuals", "FrozenTrail", true, "Leave frost patches and footprints behind the Hunter.");
        TrailLifetime = cfg.Bind("5 - Visuals", "FrozenTrailSeconds", 25f, "How long frost patches and footprints last.");
        FootprintSize = cfg.Bind("5 - Visuals", "FootprintLength", 0.45f, "Footprint length in metres.");

        AudioVolume = cfg.Bind("6 - Audio", "Volume", 0.8f, "Volume of Hufsa loop at point blank.");
        AudioRange = cfg.Bind("6 - Audio", "HunterRange", 45f, "Distance (m) at which the Hunter's loop starts fading in. Only the Hunter has music.");
        SoundsEnabled = cfg.Bind("6 - Audio", "Sounds", true, "Voice, footsteps and creaks from the 'sounds' folder next to the mod (voice*, step*, creak* files).");
        VoiceVolume = cfg.Bind("6 - Audio", "VoiceVolume", 1f, "");
        MoveVolume = cfg.Bind("6 - Audio", "MovementVolume", 0.8f, "Footsteps and creaks.");
        BreathVolume = cfg.Bind("6 - Audio", "WatcherBreathVolume", 1f, "The Watcher's breathing, heard now and then while it stands behind you (breath* files).");
        DespawnVolume = cfg.Bind("6 - Audio", "DespawnVolume", 1f,
            "Hufsa leaving (despawn* files). Heard only within the Watcher's leave distance, up to 40% louder up close.");
    }

    /// <summary>
    /// Binds an entry with a ConfigDescription whose tags carry ConfigurationManagerAttributes with
    /// IsAdminOnly set. All entries in sections 1 to 4 except SightingMessages go through here.
    /// </summary>
    private static ConfigEntry<T> Synced<T>(ConfigFile cfg, string section, string key, T value, string description)
    {
        // The null argument is the acceptable-value constraint, so BepInEx applies no range or
        // list check to these entries.
        return cfg.Bind(section, key, value, new ConfigDescription(description, null,
            new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }
}
