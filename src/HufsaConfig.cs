/*
 * Declares every tunable of the add-on as a static BepInEx config entry and fills them all in one
 * pass from Bind, which must run before any other code reads a field, because each field is null
 * until Bind assigns it. The gameplay entries in sections 1 to 4 go through Synced, which tags
 * them admin-only, while the Visuals and Audio entries use plain cfg.Bind and carry no such tag,
 * so those are the ones left to each player's own file. Once everything is bound, a numbered
 * DefaultsVersion entry drives a chain of steps that use Migrate to move values still equal to a
 * superseded default onto the current default. Bind is the only writer of the fields; other code
 * reads each entry's Value.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Hufsa;

/// <summary>
/// A static holder with no instance state: the fields themselves are the shared state, written once
/// by Bind and read through their Value properties afterwards.
/// </summary>
internal static class HufsaConfig
{
    // 1 - Spawning
    public static ConfigEntry<float> SpawnCheckInterval;
    /// <summary>
    /// Field names do not always match their config keys (this one is stored as
    /// TestForceEveryNight). BepInEx finds a stored value by section and key, so a renamed key
    /// loses whatever users had set and starts again from its default. Search by key when matching
    /// a user's file to a field.
    /// </summary>
    public static ConfigEntry<bool> ForceEveryNight;
    public static ConfigEntry<bool> DeepNorthDaytime;
    public static ConfigEntry<bool> WatcherEnabled;
    /// <summary>
    /// A chance per roll, so 0 to 1; 0.08 with the default 30 s CheckInterval is eight chances in a
    /// hundred every half minute. This is on top of the nightly guaranteed Watcher controlled by
    /// WatcherEveryNight.
    /// </summary>
    public static ConfigEntry<float> WatcherChance;
    public static ConfigEntry<float> WatcherCooldown;
    /// <summary>
    /// Its description caps the count at 6 noticed Watchers, so with the default 0.5 the largest
    /// boost is six steps of +50%.
    /// </summary>
    public static ConfigEntry<float> WatcherEscalation;
    /// <summary>
    /// Read together, the descriptions of these five entries build one nightly chance:
    /// NightHuntChance, plus the per-quiet-night amount for each night since the last hunt, plus
    /// the noticed bonus on a night a Watcher was noticed, never above NightHuntChanceMax. With the
    /// defaults, three quiet nights and a noticed Watcher give 0.05 + 0.24 + 0.15 = 0.44, under the
    /// 0.5 cap. After five quiet nights the sum would be 0.60, so the cap applies.
    /// </summary>
    public static ConfigEntry<float> NightHuntBase;
    public static ConfigEntry<float> NightHuntPerQuietNight;
    public static ConfigEntry<float> NightHuntNoticedBonus;
    public static ConfigEntry<float> NightHuntCap;
    /// <summary>
    /// An int count of nights, unlike the float chances around it.
    /// </summary>
    public static ConfigEntry<int> NightHuntRestNights;
    public static ConfigEntry<float> NightHuntWarning;
    /// <summary>
    /// Stored as WatcherSpawnMinDistanceFar and WatcherSpawnMaxDistanceFar. Its description asks
    /// that the minimum stay above VanishDistanceOpen (defaults 60 m against 35 m). No acceptable
    /// range is given when binding, so neither that rule nor min below max is enforced here.
    /// </summary>
    public static ConfigEntry<float> WatcherMinDistance;
    public static ConfigEntry<float> WatcherMaxDistance;
    public static ConfigEntry<bool> HunterEnabled;
    public static ConfigEntry<float> HunterChance;
    /// <summary>
    /// The one timing entry given in minutes rather than seconds: the default 20 means 1200
    /// seconds.
    /// </summary>
    public static ConfigEntry<float> HunterCooldownMinutes;
    /// <summary>
    /// Bound with empty descriptions, so the config file shows these two without explanation.
    /// </summary>
    public static ConfigEntry<float> HunterMinDistance;
    public static ConfigEntry<float> HunterMaxDistance;

    // 2 - Watcher
    public static ConfigEntry<float> WatcherVanishDistance;
    /// <summary>
    /// Seconds; a Watcher also leaves earlier through blinks, look-away vanishing or being
    /// approached.
    /// </summary>
    public static ConfigEntry<float> WatcherLifetime;
    /// <summary>
    /// An int count of relocations; LookAwayVanishChance (0.5) is rolled on each look-away, so on
    /// average fewer than three moves happen before it is gone.
    /// </summary>
    public static ConfigEntry<int> WatcherBlinks;
    public static ConfigEntry<float> WatcherLookAwaySeconds;
    public static ConfigEntry<bool> WatcherHidesBehindCover;
    /// <summary>
    /// Biome lists are each kept as one comma-separated string, exactly as typed; Bind neither
    /// splits them nor checks the names.
    /// </summary>
    public static ConfigEntry<string> WatcherDayBiomes;
    public static ConfigEntry<string> WatcherBadWeatherBiomes;
    public static ConfigEntry<string> BadWeatherKeywords;
    /// <summary>
    /// They cover daytime storm or fog in any biome, not only the Mistlands.
    /// </summary>
    public static ConfigEntry<float> LowVisibilityMinDistance;
    public static ConfigEntry<float> LowVisibilityMaxDistance;
    public static ConfigEntry<float> LowVisibilityVanishDistance;
    /// <summary>
    /// A probability from 0 to 1, rolled per look-away.
    /// </summary>
    public static ConfigEntry<float> LookAwayVanishChance;
    public static ConfigEntry<string> WoodedBiomes;
    public static ConfigEntry<string> DenseBiomes;
    /// <summary>
    /// An int count of cover blocks used only in the DenseBiomes list; everywhere else one block is
    /// enough.
    /// </summary>
    public static ConfigEntry<int> DenseCoverBlocks;
    // 3 - Hunter
    public static ConfigEntry<float> RetargetAfterDeathRadius;
    public static ConfigEntry<float> RespawnAfterVanish;
    /// <summary>
    /// Stored as CloseSpeed. SpeedScale's description gives the chase speed as CloseSpeed ×
    /// e^((distance − CloseDistance) / SpeedScale), topped by MaxSpeed. With defaults, 40 m away
    /// gives 1.9 × e^0.625 ≈ 3.5 m/s, and the 5.5 m/s top is reached near 15 + 40 × ln(5.5 / 1.9) ≈
    /// 57 m.
    /// </summary>
    public static ConfigEntry<float> HunterSpeed;
    public static ConfigEntry<float> HunterCloseDistance;
    public static ConfigEntry<float> HunterSpeedScale;
    public static ConfigEntry<float> HunterMaxSpeed;
    /// <summary>
    /// Per its description it only decides who gets the warning and
    /// never ends a hunt.
    /// </summary>
    public static ConfigEntry<float> WarningDistance;
    public static ConfigEntry<float> ClimbSpeed;
    /// <summary>
    /// A fraction of the chase speed, so 0.6 turns 5.5 m/s into 3.3 m/s on water.
    /// </summary>
    public static ConfigEntry<float> WaterSpeedFactor;
    public static ConfigEntry<float> StartEaseSeconds;
    public static ConfigEntry<float> SafeCloseDistance;
    public static ConfigEntry<float> SafeCloseSeconds;
    /// <summary>
    /// Declared among the Hunter fields but bound under 1 - Spawning.
    /// </summary>
    public static ConfigEntry<bool> WatcherEveryNight;          // every player, every night (where a Watcher can appear)
    public static ConfigEntry<float> WatcherGuaranteeWithin;    // ...at a random moment within this long after nightfall
    public static ConfigEntry<float> WatcherVanishDense;        // the close vanish distance among trees
    public static ConfigEntry<float> StareCone;                 // stare direction: face within this many degrees of your view
    public static ConfigEntry<float> StareOffCentreMin;         // the extra window with it elsewhere on screen: shortest...
    public static ConfigEntry<float> StareOffCentreMax;         // ...and longest
    public static ConfigEntry<float> StareDrainSeconds;         // a full meter empties in this long when you look away
    public static ConfigEntry<float> StareGrace;                // looking away for less than this does not count
    public static ConfigEntry<float> StareNoticeSeconds;        // proof you saw it, separate from how long it waits
    public static ConfigEntry<float> StareLimitMin;             // bounds of a Watcher's random limit...
    public static ConfigEntry<float> StareLimitMax;
    public static ConfigEntry<float> StareShrinkPerHunt;        // ...which shrinks per hunt...
    public static ConfigEntry<float> StareLimitFloor;           // ...down to this
    public static ConfigEntry<float> FirstStareLimit;           // the first Watcher never hunts you: this long and it fades away
    public static ConfigEntry<float> FadeSeconds;
    /// <summary>
    /// Stored as ChaseWarningMin and ChaseWarningMax.
    /// </summary>
    public static ConfigEntry<float> WindUpMin;                 // warning, eyes flaring and the sting, before it comes
    public static ConfigEntry<float> WindUpMax;
    public static ConfigEntry<float> RetreatApproachSpeed;      // walking toward it faster than this (m/s)...
    public static ConfigEntry<float> RetreatApproachSeconds;    // ...for this long and it begins to back away
    public static ConfigEntry<float> RetreatSeconds;            // ...fading out over this long
    /// <summary>
    /// At 180 m it reaches past OpenSpawnMaxDistance (170 m), so a Watcher placed at the far end of
    /// the open-land band is still within sighting range.
    /// </summary>
    public static ConfigEntry<float> SightRange;                // longest a sighting can count
    public static ConfigEntry<float> SightMinVisible;           // share of its upper body that must be genuinely visible
    /// <summary>
    /// A share of screen height, not pixels: 0.007 × 1080 ≈ 7.6 pixels, which the description
    /// rounds to about 8.
    /// </summary>
    public static ConfigEntry<float> SightMinScreenHeight;      // its upper body as a share of the screen height
    /// <summary>
    /// A fraction from 0 to 1, where 0 switches the fog test off.
    /// </summary>
    public static ConfigEntry<float> SightFogContrast;          // 0 = fog never counts against a sighting
    public static ConfigEntry<float> CombatLinger;              // you still count as in combat this long afterwards
    public static ConfigEntry<float> OpenSpawnMinDistance;      // on open land it appears this far away (or more) instead
    public static ConfigEntry<float> OpenSpawnMaxDistance;
    /// <summary>
    /// Stored as SafePlaceSeconds. Migration step 2 moved files still at the old 60 to the current
    /// 25.
    /// </summary>
    public static ConfigEntry<float> SafeSeconds;
    /// <summary>
    /// Stored as FollowWhenLost; per its description it covers being outrun as well as portals,
    /// with FollowDelay as the wait.
    /// </summary>
    public static ConfigEntry<bool> FollowThroughPortals;
    public static ConfigEntry<float> FollowDelay;
    /// <summary>
    /// Degrees per second for the normal glide; RetargetTurnSpeed (480) is the much faster, jerky
    /// turn used only when standing still on a new target.
    /// </summary>
    public static ConfigEntry<float> HunterTurnSpeed;
    public static ConfigEntry<float> RetargetTurnSpeed;
    public static ConfigEntry<float> RetargetPauseMin;
    public static ConfigEntry<float> RetargetPauseMax;
    public static ConfigEntry<float> StuckRetargetSeconds;
    /// <summary>
    /// Seconds, where 0 means never.
    /// </summary>
    public static ConfigEntry<float> PassThroughBuildingsAfter;
    /// <summary>
    /// Damage per second, applied within MinionDamageRange metres.
    /// </summary>
    public static ConfigEntry<float> MinionDamage;
    public static ConfigEntry<float> MinionDamageRange;

    // 4 - Aura
    public static ConfigEntry<float> ColdRadius;
    public static ConfigEntry<float> StaminaRegenStopRadius;
    public static ConfigEntry<float> StaminaDrainRadius;
    public static ConfigEntry<float> CatchRadius;
    public static ConfigEntry<float> AuraCurve;
    /// <summary>
    /// A fraction of movement speed: 0.6 at point blank leaves 40% of walk, jog and sprint speed.
    /// Migration step 1 moved files still at 0.7 to this default.
    /// </summary>
    public static ConfigEntry<float> MaxSlow;
    public static ConfigEntry<float> SlowCurve;
    /// <summary>
    /// Stamina per second at point blank; ApproachMultiplier scales it while moving toward Hufsa,
    /// so 10 × 1.75 = 17.5 per second with the defaults.
    /// </summary>
    public static ConfigEntry<float> StaminaDrain;
    public static ConfigEntry<float> ApproachMultiplier;
    /// <summary>
    /// Extra metres beyond ColdRadius: the defaults put out fires within 80 + 10 = 90 m, and −1
    /// switches this off.
    /// </summary>
    public static ConfigEntry<float> FireQuenchBeyondCold;
    // 5 - Visuals
    public static ConfigEntry<float> FogGlow;
    public static ConfigEntry<bool> FoliageFrostEnabled;
    public static ConfigEntry<float> WatcherFrostRadius;
    public static ConfigEntry<float> FrostStrength;
    /// <summary>
    /// Built from three components, so Unity sets alpha to 1.
    /// </summary>
    public static ConfigEntry<Color> FrostColor;
    public static ConfigEntry<string> MildBiomes;
    public static ConfigEntry<float> WatcherGlow;
    public static ConfigEntry<float> HunterGlow;
    public static ConfigEntry<float> MildFrostFactor;
    // the face and the grin fade in gradually between the far and the near distance
    public static ConfigEntry<float> FaceRevealNear;
    public static ConfigEntry<float> FaceRevealFar;
    public static ConfigEntry<float> SmileRevealNear;
    public static ConfigEntry<float> SmileRevealFar;
    public static ConfigEntry<float> HunterSmileRevealNear;
    public static ConfigEntry<float> HunterSmileRevealFar;
    public static ConfigEntry<float> HemSway;
    public static ConfigEntry<bool> FrozenVictims;
    /// <summary>
    /// Its description says it is read at startup, unlike entries that may be read each time they
    /// are used.
    /// </summary>
    public static ConfigEntry<float> FrozenVictimHealth;
    public static ConfigEntry<float> FrozenVictimAhead;
    public static ConfigEntry<float> FrozenPoseSeconds;
    public static ConfigEntry<float> FrozenTint;
    /// <summary>
    /// An int count of spikes.
    /// </summary>
    public static ConfigEntry<int> FrozenSpikes;
    public static ConfigEntry<bool> TrailEnabled;
    public static ConfigEntry<float> TrailLifetime;
    public static ConfigEntry<float> FootprintSize;

    // 6 - Audio
    public static ConfigEntry<float> AudioVolume;
    public static ConfigEntry<float> AudioRange;
    public static ConfigEntry<bool> PlayAsMusic;
    public static ConfigEntry<bool> OverrideGameMusic;
    public static ConfigEntry<bool> SoundsEnabled;
    public static ConfigEntry<float> VoiceVolume;
    public static ConfigEntry<float> MoveVolume;
    public static ConfigEntry<float> BreathVolume;
    public static ConfigEntry<float> DespawnVolume;
    public static ConfigEntry<float> DroneVolume;
    public static ConfigEntry<float> BreathLoopVolume;
    public static ConfigEntry<float> StingVolume;
    /// <summary>
    /// Declared with the audio fields but bound under 5 - Visuals.
    /// </summary>
    public static ConfigEntry<float> EyeBrighten;

    /// <summary>
    /// Must be called with the plugin's ConfigFile before any field is read. The only order that
    /// matters inside is that the migration block comes last, because Migrate reads and rewrites
    /// entries that must already be bound.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        // cfg.Bind returns the value already stored under this section and key when there is one,
        // and writes the given default only for keys the file does not yet have. A changed default
        // therefore reaches new files only; the migration block at the end exists to carry
        // selected changes into existing files.
        SpawnCheckInterval = Synced(cfg, "1 - Spawning", "CheckInterval", 30f, "Seconds between server spawn rolls per player.");
        ForceEveryNight = Synced(cfg, "1 - Spawning", "TestForceEveryNight", false,
            "TESTING: when night falls, always start a hunt (or Watchers if hunts are off), " +
            "ignoring chances and cooldowns.");
        DeepNorthDaytime = Synced(cfg, "1 - Spawning", "DeepNorthDaytime", true,
            "Allow Hufsa to appear during the day in the Deep North.");
        WatcherEnabled = Synced(cfg, "1 - Spawning", "WatcherEnabled", true, "Enable the distant staring Hufsa.");
        // 0.08 is a per-roll chance; the guaranteed nightly Watcher comes from WatcherEveryNight,
        // bound next.
        WatcherChance = Synced(cfg, "1 - Spawning", "WatcherChanceEachRoll", 0.08f,
            "Chance per roll (every CheckInterval) that a Watcher appears, on top of the one guaranteed per night.");
        WatcherEveryNight = Synced(cfg, "1 - Spawning", "WatcherEveryNight", true,
            "Every player gets at least one Watcher each night (where a Watcher can appear), " +
            "at a random time early in the night.");
        WatcherGuaranteeWithin = Synced(cfg, "1 - Spawning", "WatcherGuaranteeWithinSeconds", 240f,
            "The guaranteed Watcher comes at a random moment within this many seconds after nightfall.");
        WatcherCooldown = Synced(cfg, "1 - Spawning", "WatcherMinSecondsBetween", 300f, "Minimum seconds between Watchers for the same player.");
        WatcherEscalation = Synced(cfg, "1 - Spawning", "WatcherEscalation", 0.5f,
            "Each Watcher a player has noticed since their last hunt (up to 6) makes the next ones this much " +
            "more likely (0.5 = +50% each), sooner and closer.");
        // Stored as WatcherSpawnMinDistanceFar; keep it above WatcherVanishDistance (35 m), bound
        // under 2 - Watcher.
        WatcherMinDistance = Synced(cfg, "1 - Spawning", "WatcherSpawnMinDistanceFar", 60f,
            "Closest a Watcher appears (m). Keep it above VanishDistanceOpen.");
        WatcherMaxDistance = Synced(cfg, "1 - Spawning", "WatcherSpawnMaxDistanceFar", 95f, "Furthest a Watcher appears (m) among trees.");
        // These two are declared among the Hunter fields but belong to 1 - Spawning.
        OpenSpawnMinDistance = Synced(cfg, "1 - Spawning", "OpenSpawnMinDistanceFar", 125f,
            "On open land (no trees within 30 m) it appears this far away (m) or more; scales with how open it is.");
        OpenSpawnMaxDistance = Synced(cfg, "1 - Spawning", "OpenSpawnMaxDistanceFar", 170f,
            "...and at most this far. Each Watcher you notice brings the next one closer, down to about half.");
        HunterEnabled = Synced(cfg, "1 - Spawning", "HunterEnabled", true, "Enable the hunting Hufsa.");
        // 0 by default, so only night hunts and staring bring the Hunter.
        HunterChance = Synced(cfg, "1 - Spawning", "RandomHuntChance", 0f,
            "Chance per roll of an extra hunt on whoever is most alone, with no warning. " +
            "0 = off (night hunts below still come).");
        // The per-night chances and bonus add up in the order their descriptions chain them and
        // are capped by NightHuntChanceMax.
        NightHuntBase = Synced(cfg, "1 - Spawning", "NightHuntChance", 0.05f,
            "Once a player has been hunted, each night there is this chance it comes for them anyway, even if they " +
            "never looked at it...");
        NightHuntPerQuietNight = Synced(cfg, "1 - Spawning", "NightHuntChancePerQuietNight", 0.08f,
            "...plus this much for every night since the last hunt...");
        NightHuntNoticedBonus = Synced(cfg, "1 - Spawning", "NightHuntChanceIfNoticed", 0.15f,
            "...plus this much on a night they noticed a Watcher (and looked away in time)...");
        NightHuntCap = Synced(cfg, "1 - Spawning", "NightHuntChanceMax", 0.5f, "...never more than this.");
        NightHuntRestNights = Synced(cfg, "1 - Spawning", "NightHuntRestNights", 2,
            "After any hunt, this many nights without a night hunt (staring at a Watcher can still bring one).");
        NightHuntWarning = Synced(cfg, "1 - Spawning", "NightHuntWarningSeconds", 20f,
            "The drone and a faint breath fade in this many seconds before a night hunt arrives.");
        // Real minutes, unlike the many seconds-based entries.
        HunterCooldownMinutes = Synced(cfg, "1 - Spawning", "HunterCooldownMinutes", 20f,
            "Minimum real minutes between Hunter spawns.");
        // Both bound with empty descriptions.
        HunterMinDistance = Synced(cfg, "1 - Spawning", "HunterMinDistance", 45f, "");
        HunterMaxDistance = Synced(cfg, "1 - Spawning", "HunterMaxDistance", 65f, "");

        // Open and dense vanish distances are two ends of a scale set by how much cover stands
        // between you; with 4 or more blockers the dense 14 m applies.
        WatcherVanishDistance = Synced(cfg, "2 - Watcher", "VanishDistanceOpen", 35f,
            "It leaves when a player comes this close (m) across open ground (nothing between you).");
        WatcherVanishDense = Synced(cfg, "2 - Watcher", "VanishDistanceDense", 14f,
            "...and this close (m) when trees and rocks stand between you (4 or more). In between, it scales.");
        WatcherLifetime = Synced(cfg, "2 - Watcher", "LifetimeSeconds", 180f, "The Watcher vanishes after this long.");
        WatcherBlinks = Synced(cfg, "2 - Watcher", "Blinks", 3,
            "Times the Watcher moves somewhere else (just outside your view, a little closer) when you look away, " +
            "before it leaves for good.");
        // Seconds; StareGraceSeconds (0.5) decides when a brief block starts to count as looking
        // away at all.
        WatcherLookAwaySeconds = Synced(cfg, "2 - Watcher", "LookAwaySeconds", 1.2f,
            "How long you must look away (after having seen it) before it moves or leaves.");
        WatcherHidesBehindCover = Synced(cfg, "2 - Watcher", "VanishWhenViewBlocked", false,
            "If a tree, rock or building blocks your view of it while you are within 70 m, it is gone when you look " +
            "again. Off by default: it tended to vanish before you could properly look at it. " +
            "Walking up to it still makes it leave.");
        // The stare settings work together: StareConeDegrees decides full-speed filling;
        // StareOffCentreMin and Max set slower filling elsewhere on screen; StareDrainSeconds
        // empties the meter. NoticeSeconds marks a sighting, and the random limit between
        // StareLimitMin and Max starts the chase.
        StareCone = Synced(cfg, "2 - Watcher", "StareConeDegrees", 5f,
            "Looking at it: its face within this many degrees of the middle of your view fills the hidden stare " +
            "meter at full speed...");
        StareOffCentreMin = Synced(cfg, "2 - Watcher", "StareOffCentreMin", 10f,
            "With it elsewhere on screen the meter fills slower: a Watcher with the shortest limit takes this many " +
            "seconds there (instead of StareLimitFloor)...");
        StareOffCentreMax = Synced(cfg, "2 - Watcher", "StareOffCentreMax", 40f,
            "...and one with the longest limit this many (instead of StareLimitMax); in between it scales. While you " +
            "are busy (fighting, building, swinging, inventory or map open) it does not fill at all.");
        StareDrainSeconds = Synced(cfg, "2 - Watcher", "StareDrainSeconds", 30f,
            "Looking away, a full stare meter empties in this many seconds.");
        StareGrace = Synced(cfg, "2 - Watcher", "StareGraceSeconds", 0.5f,
            "Something passing in front of it (a tree as you walk) for less than this does not count as looking away.");
        StareNoticeSeconds = Synced(cfg, "2 - Watcher", "NoticeSeconds", 0.5f,
            "This much staring (at full speed) and you have noticed it: the next ones come closer, and the night-hunt " +
            "odds rise that night.");
        // Current defaults give limits from 2.4 to 6 seconds, shrinking per hunt toward a 0.8
        // floor. Migration step 4 moved files still at the older 4, 10 and 3 to these.
        StareLimitMin = Synced(cfg, "2 - Watcher", "StareLimitMin", 2.4f,
            "Stare at it past its limit and it comes for you. Each Watcher's limit is random, between this...");
        StareLimitMax = Synced(cfg, "2 - Watcher", "StareLimitMax", 6f, "...and this many seconds of full-speed staring...");
        StareShrinkPerHunt = Synced(cfg, "2 - Watcher", "StareLimitShrinkPerHunt", 0.15f,
            "...shorter by this share for every hunt you have had...");
        StareLimitFloor = Synced(cfg, "2 - Watcher", "StareLimitFloor", 0.8f, "...but never under this.");
        // Applies only to the very first noticed Watcher; later ones use the random limit instead.
        FirstStareLimit = Synced(cfg, "2 - Watcher", "FirstStareLimit", 3f,
            "The very first Watcher you notice never hunts you: stare at it this long (seconds) and it fades away instead.");
        // Migration step 3 moved files still at 1.2 to the current 0.5.
        FadeSeconds = Synced(cfg, "2 - Watcher", "FadeSeconds", 0.5f,
            "How long a Watcher takes to fade away when it leaves quietly (a Watcher backing away takes RetreatSeconds).");
        // Stored as ChaseWarningMin and ChaseWarningMax.
        WindUpMin = Synced(cfg, "2 - Watcher", "ChaseWarningMin", 3f,
            "When the limit is reached its eyes flare and the sting plays; the chase starts between this...");
        WindUpMax = Synced(cfg, "2 - Watcher", "ChaseWarningMax", 5f, "...and this many seconds later.");
        // The three retreat entries chain: speed toward it, how long, then the fade time.
        RetreatApproachSpeed = Synced(cfg, "2 - Watcher", "RetreatApproachSpeed", 2f,
            "Walking toward it faster than this (m/s)...");
        RetreatApproachSeconds = Synced(cfg, "2 - Watcher", "RetreatApproachSeconds", 1.5f,
            "...for this long makes it back away into the dark...");
        RetreatSeconds = Synced(cfg, "2 - Watcher", "RetreatSeconds", 2.5f, "...fading out over this many seconds.");
        CombatLinger = Synced(cfg, "2 - Watcher", "CombatLingerSeconds", 5f,
            "You count as in combat while an alerted enemy is after you or one hit you, and this many seconds after.");
        SightRange = Synced(cfg, "2 - Watcher", "SightRange", 180f, "Furthest away (m) a sighting can count.");
        SightMinVisible = Synced(cfg, "2 - Watcher", "SightMinVisibleFraction", 0.5f,
            "Share of its upper body (face and the shape below it) that must really show on screen, not hidden by " +
            "leaves, trunks, rocks or the ground; the face on its own must show this much too.");
        // 0.007 of 1080 pixels is about 7.6, the 8 pixels the description mentions.
        SightMinScreenHeight = Synced(cfg, "2 - Watcher", "SightMinScreenHeight", 0.007f,
            "Its upper body must be at least this share of the screen's height (0.007 is about 8 pixels at 1080p, " +
            "roughly 170 m away), so a speck far off doesn't count.");
        // 0 switches fog handling off; per its description, 0.35 cut a blizzard down to 17 m.
        SightFogContrast = Synced(cfg, "2 - Watcher", "SightFogContrast", 0f,
            "In fog a sighting only counts as far as this much of it still shows through the fog (0 = fog doesn't " +
            "matter). Off by default: Valheim's fog settings don't match what you see " +
            "(0.35 cut a blizzard down to 17 m).");
        // Comma-separated biome names, kept as typed.
        WatcherDayBiomes = Synced(cfg, "2 - Watcher", "DayBiomesAnyWeather", "Swamp,Mountain,Mistlands,DeepNorth",
            "Biomes where the Watcher may also appear by day, in any weather. It never appears in the Ashlands.");
        WatcherBadWeatherBiomes = Synced(cfg, "2 - Watcher", "DayBiomesBadWeather", "Meadows,BlackForest,Plains",
            "Biomes where the Watcher may appear by day only in storm or fog.");
        BadWeatherKeywords = Synced(cfg, "2 - Watcher", "BadWeatherKeywords", "storm,thunder,mist,fog",
            "A weather counts as storm or fog when its name contains one of these " +
            "(console: 'hufsa weather' shows the current one).");
        LowVisibilityMinDistance = Synced(cfg, "2 - Watcher", "LowVisibilityMinDistance", 40f,
            "In low visibility (the Mistlands, or daytime storm/fog anywhere) it stands a bit closer than usual.");
        LowVisibilityMaxDistance = Synced(cfg, "2 - Watcher", "LowVisibilityMaxDistance", 60f, "");
        LowVisibilityVanishDistance = Synced(cfg, "2 - Watcher", "LowVisibilityVanishDistance", 18f,
            "In low visibility you can get this close before it leaves.");
        WoodedBiomes = Synced(cfg, "2 - Watcher", "WoodedBiomes", "Meadows,BlackForest,Swamp,Mistlands",
            "Biomes where the Watcher only stands between trees or on a hilltop. Elsewhere any spot you can see it from will do.");
        DenseBiomes = Synced(cfg, "2 - Watcher", "DenseBiomes", "Swamp,Mistlands",
            "Biomes so full of trees and roots that cover blocks your view all the time.");
        DenseCoverBlocks = Synced(cfg, "2 - Watcher", "DenseCoverBlocks", 4,
            "In dense biomes it only vanishes after cover has blocked your view this many times " +
            "(elsewhere: once). Looking away still counts as normal.");
        // A probability from 0 to 1 per look-away.
        LookAwayVanishChance = Synced(cfg, "2 - Watcher", "LookAwayVanishChance", 0.5f,
            "Each time you look away, the chance it is simply gone instead of moving somewhere else.");
        // Declared among the Hunter fields but bound here under 2 - Watcher.
        RespawnAfterVanish = Synced(cfg, "2 - Watcher", "RespawnAfterVanishSeconds", 30f,
            "When it vanishes because you looked away or hid behind cover, a new Watcher comes back " +
            "for you after this long (if it's still Watcher time).");

        // Stored as CloseSpeed; the next three entries together give the distance-based speed
        // curve.
        HunterSpeed = Synced(cfg, "3 - Hunter", "CloseSpeed", 1.9f,
            "Glide speed when close (player walk is ~1.6, run ~7).");
        HunterCloseDistance = Synced(cfg, "3 - Hunter", "CloseDistance", 15f,
            "Within this distance (m) it glides at the slow Speed.");
        HunterSpeedScale = Synced(cfg, "3 - Hunter", "SpeedScale", 40f,
            "Beyond CloseDistance its speed grows exponentially: Speed x e^((distance - CloseDistance) / SpeedScale). Lower = faster catch-up.");
        HunterMaxSpeed = Synced(cfg, "3 - Hunter", "MaxSpeed", 5.5f,
            "Top speed (m/s). A fresh player runs ~7, so you can pull away while your stamina lasts, but not by walking.");
        WarningDistance = Synced(cfg, "3 - Hunter", "WarningDistance", 110f,
            "Players within this distance (m) of a Hunter when it appears get the \"Someone is hunting you!\" warning. " +
            "Distance never ends a hunt: if you outrun it, it comes after you again (FollowDelaySeconds).");
        StartEaseSeconds = Synced(cfg, "3 - Hunter", "StartEaseSeconds", 3f,
            "When it starts to come for you it does not rush: its speed eases in from standing still to its chase " +
            "speed for that distance (fast from far away, down to a walk up close) over this many seconds.");
        WaterSpeedFactor = Synced(cfg, "3 - Hunter", "WaterSpeedFactor", 0.6f,
            "Its speed while gliding across rivers and lakes, as a fraction of its chase speed (the swamp is full " +
            "of water).");
        ClimbSpeed = Synced(cfg, "3 - Hunter", "ClimbSpeed", 0.7f,
            "How fast (m/s) it climbs up rocks, cliffs and steep slopes after you. Slow, so you have time to think.");
        // Stored as SafePlaceSeconds. SafeCloseDistance and SafeCloseSeconds give a shorter exit
        // when it is pressed against the shelter.
        SafeSeconds = Synced(cfg, "3 - Hunter", "SafePlaceSeconds", 25f,
            "Shelter is the only way out: if everyone is indoors, in bed, in a dungeon, on a boat or at sea for this " +
            "long, it leaves (and goes after another player if there is one).");
        SafeCloseDistance = Synced(cfg, "3 - Hunter", "SafeCloseDistance", 7f,
            "...or sooner: if it has come right up to the shelter (within this many m) and can't get closer...");
        SafeCloseSeconds = Synced(cfg, "3 - Hunter", "SafeCloseSeconds", 5f, "...for this many seconds.");
        // Stored as FollowWhenLost; FollowDelaySeconds below sets the wait.
        FollowThroughPortals = Synced(cfg, "3 - Hunter", "FollowWhenLost", true,
            "If it loses you (you outran it, or used a portal), it comes for you again " +
            "after FollowDelaySeconds. Not once it has killed someone that hunt: then whoever got away is let go.");
        // Bound with an empty description; FollowWhenLost's description refers to it by this key.
        FollowDelay = Synced(cfg, "3 - Hunter", "FollowDelaySeconds", 20f, "");
        HunterTurnSpeed = Synced(cfg, "3 - Hunter", "TurnSpeed", 90f, "How fast (degrees/s) it turns while gliding after you.");
        StuckRetargetSeconds = Synced(cfg, "3 - Hunter", "StuckRetargetSeconds", 15f,
            "It hunts the player it started on until they die, use a portal or hide in shelter, or it " +
            "has been stuck for this long; then it goes after the nearest other player.");
        RetargetTurnSpeed = Synced(cfg, "3 - Hunter", "RetargetTurnSpeed", 480f,
            "Standing still when it picks a new player, it turns to them in jerks this fast (degrees/s)...");
        RetargetPauseMin = Synced(cfg, "3 - Hunter", "RetargetPauseMin", 0.1f, "...stares for between this...");
        RetargetPauseMax = Synced(cfg, "3 - Hunter", "RetargetPauseMax", 0.5f, "...and this many seconds, then comes.");
        // Seconds, where 0 means never.
        PassThroughBuildingsAfter = Synced(cfg, "3 - Hunter", "PassThroughBuildingsAfterSeconds", 8f,
            "Stuck this long behind a building between it and a player out in the open, it passes straight through " +
            "the walls. Never into a shelter its prey is hiding in. 0 = never.");
        MinionDamage = Synced(cfg, "3 - Hunter", "MinionDamagePerSecond", 40f,
            "Tamed creatures and summons that come close are hurt this much per second (it can't be harmed itself).");
        MinionDamageRange = Synced(cfg, "3 - Hunter", "MinionDamageRange", 4f, "How close (m) they must be to be hurt.");
        // Metres measured from where the prey died, used only when the Hunter was already gone.
        RetargetAfterDeathRadius = Synced(cfg, "3 - Hunter", "RetargetAfterDeathRadius", 1000f,
            "When its prey dies it turns to the nearest other player it can reach. If it was gone already, the " +
            "server sends it after another player within this distance (m) of where they died; otherwise the hunt ends.");

        // Radii should stay nested, largest first: 80, 20, 10, 2.2.
        ColdRadius = Synced(cfg, "4 - Aura", "ColdRadius", 80f, "Outer cold: frost, slow and reduced stamina regen.");
        StaminaRegenStopRadius = Synced(cfg, "4 - Aura", "StaminaRegenStopRadius", 20f,
            "Stamina regen slows across the cold radius and stops completely within this distance (m).");
        StaminaDrainRadius = Synced(cfg, "4 - Aura", "StaminaDrainRadius", 10f, "Within this distance (m) stamina is drained.");
        // Measured from the Hunter's centre.
        CatchRadius = Synced(cfg, "4 - Aura", "CatchRadius", 2.2f,
            "If the Hunter gets this close (m, from its centre) it catches you and you die. It never hurts you otherwise.");
        // AuraCurve and SlowCurve shape how strongly an effect rises as distance falls toward
        // zero; 1 for SlowCurve is even across the cold radius.
        AuraCurve = Synced(cfg, "4 - Aura", "Curve", 1.5f, "Higher = effects ramp up later / closer.");
        // Migration step 1 moved files still at the old 0.7 to the current 0.6.
        MaxSlow = Synced(cfg, "4 - Aura", "MaxSlow", 0.6f,
            "Walk, jog and sprint slow at point blank (0.6 = -60%), scaled over the cold radius.");
        SlowCurve = Synced(cfg, "4 - Aura", "SlowCurve", 1f,
            "1 = slows steadily from the edge of the cold to point blank; higher = mostly when close.");
        // Migration step 1 moved files still at 12 to 10, and ApproachMultiplier still at 2 to
        // 1.75.
        StaminaDrain = Synced(cfg, "4 - Aura", "StaminaDrainPerSec", 10f, "Stamina drained per second at point blank.");
        ApproachMultiplier = Synced(cfg, "4 - Aura", "ApproachMultiplier", 1.75f,
            "Stamina drain multiplier while moving toward Hufsa.");
        // −1 switches this off; otherwise fires go out within ColdRadius plus this many metres.
        FireQuenchBeyondCold = Synced(cfg, "4 - Aura", "FireQuenchBeyondCold", 10f,
            "Fires go out (like in rain) everywhere in the cold radius plus this many metres. -1 = off.");

        // Plain cfg.Bind from here: these entries have no admin-only tag.
        FogGlow = cfg.Bind("5 - Visuals", "SilhouetteGlowInFog", 0.1f,
            "How much of the silhouette glow is left in misty or foggy weather (1 = all, 0 = none): in fog the "
            + "glow would give Hufsa away.");
        FoliageFrostEnabled = cfg.Bind("5 - Visuals", "FoliageFrostEnabled", true, "Tint nearby trees, bushes and rocks frosty.");
        WatcherFrostRadius = cfg.Bind("5 - Visuals", "WatcherFrostRadius", 14f, "");
        FrostStrength = cfg.Bind("5 - Visuals", "FrostStrength", 0.75f, "0-1 how strongly vegetation is tinted.");
        // Bound with an empty description.
        FrostColor = cfg.Bind("5 - Visuals", "FrostColor", new Color(0.82f, 0.9f, 1f), "");
        WatcherGlow = cfg.Bind("5 - Visuals", "WatcherSilhouetteGlow", 0.45f,
            "Faint glow along the Watcher's outline, fading inward (0 = off).");
        HunterGlow = cfg.Bind("5 - Visuals", "HunterSilhouetteGlow", 0.45f,
            "Faint glow along the Hunter's outline, fading inward (0 = off).");
        MildBiomes = cfg.Bind("5 - Visuals", "MildBiomes", "Meadows,BlackForest",
            "Biomes where Hufsa brings no snowfall (no falling snow around it) and less frost.");
        MildFrostFactor = cfg.Bind("5 - Visuals", "MildFrostFactor", 0.4f,
            "How strong the frost on plants and the frozen trail is in the mild biomes (1 = same as elsewhere).");
        // Each Watcher grin pair fades in from the Far distance to the Near one, so Far should
        // stay larger (80 and 40).
        SmileRevealFar = cfg.Bind("5 - Visuals", "WatcherSmileRevealFar", 80f,
            "Watcher: distance (m) where the grin starts fading in. It stands 60-100 m away and leaves at ~25 m.");
        SmileRevealNear = cfg.Bind("5 - Visuals", "WatcherSmileRevealNear", 40f,
            "Watcher: distance (m) where the grin is fully visible.");
        HunterSmileRevealFar = cfg.Bind("5 - Visuals", "HunterSmileRevealFar", 60f,
            "Hunter: distance (m) where the grin starts fading in.");
        HunterSmileRevealNear = cfg.Bind("5 - Visuals", "HunterSmileRevealNear", 25f,
            "Hunter: distance (m) where the grin is fully visible.");
        // Pupils and nose fade in from 22 m to fully shown at 6 m.
        FaceRevealFar = cfg.Bind("5 - Visuals", "FaceRevealFar", 22f, "Distance (m) where the pupils and nose start to appear.");
        FaceRevealNear = cfg.Bind("5 - Visuals", "FaceRevealNear", 6f, "Distance (m) where the pupils and nose are fully visible.");
        HemSway = cfg.Bind("5 - Visuals", "HemMovement", 1f, "How much the hem moves while the Hunter glides (0 = stiff).");
        // Off gives a normal death, without the statue.
        FrozenVictims = cfg.Bind("5 - Visuals", "FrozenVictims", true,
            "Whoever Hufsa catches is left standing frozen solid, cowering, with ice spikes in their back. The " +
            "statue stays in the world until someone breaks it, and drops ice. Off = a normal death.");
        // Its description says it is read at startup.
        FrozenVictimHealth = cfg.Bind("5 - Visuals", "FrozenVictimHealth", 60f,
            "How much damage it takes to break a frozen statue. Weak to fire. (Read at startup.)");
        FrozenVictimAhead = cfg.Bind("5 - Visuals", "FrozenVictimAhead", 1.5f,
            "The statue stands this many metres ahead of where the player died, clear of their tombstone.");
        FrozenPoseSeconds = cfg.Bind("5 - Visuals", "FrozenPoseSeconds", 1f,
            "How far into the cower emote (seconds) the statue is frozen.");
        FrozenTint = cfg.Bind("5 - Visuals", "FrozenTint", 0.65f,
            "How icy-blue the frozen statue is (0 = own colours, 1 = all ice).");
        FrozenSpikes = cfg.Bind("5 - Visuals", "FrozenSpikes", 14, "Ice spikes out of the frozen statue's back.");
        TrailEnabled = cfg.Bind("5 - Visuals", "FrozenTrail", true, "Leave frost patches and footprints behind the Hunter.");
        TrailLifetime = cfg.Bind("5 - Visuals", "FrozenTrailSeconds", 25f, "How long frost patches and footprints last.");
        FootprintSize = cfg.Bind("5 - Visuals", "FootprintLength", 0.45f, "Footprint length in metres.");

        // A volume at point blank; HunterRange sets where the loop begins to fade in.
        AudioVolume = cfg.Bind("6 - Audio", "Volume", 0.8f, "Volume of Hufsa loop at point blank.");
        AudioRange = cfg.Bind("6 - Audio", "HunterRange", 45f,
            "Distance (m) at which the Hunter's loop starts fading in. Only the Hunter has music.");
        PlayAsMusic = cfg.Bind("6 - Audio", "LoopOnMusicChannel", true,
            "The Hunter's loop plays as music: on the music channel, following the game's music volume setting. " +
            "Off = ambient sound, as before.");
        OverrideGameMusic = cfg.Bind("6 - Audio", "LoopOverridesGameMusic", true,
            "While the Hunter's loop plays, the game's own music (the biome's) fades out, and fades back in once the " +
            "loop has faded away.");
        SoundsEnabled = cfg.Bind("6 - Audio", "Sounds", true,
            "Voice, footsteps and creaks from the 'sounds' folder next to the mod (voice*, step*, creak* files).");
        VoiceVolume = cfg.Bind("6 - Audio", "VoiceVolume", 1f, "");
        MoveVolume = cfg.Bind("6 - Audio", "MovementVolume", 0.8f, "Footsteps and creaks.");
        BreathVolume = cfg.Bind("6 - Audio", "WatcherBreathVolume", 1f,
            "The Watcher's breathing, heard now and then while it stands behind you (breath* files).");
        DespawnVolume = cfg.Bind("6 - Audio", "DespawnVolume", 1f,
            "Hufsa leaving (despawn* files). Heard only within the Watcher's leave distance, up to 40% louder up close.");
        DroneVolume = cfg.Bind("6 - Audio", "DroneVolume", 0.6f,
            "The low drone that rises as you stare at a Watcher, comes before a night hunt and stays through a hunt.");
        BreathLoopVolume = cfg.Bind("6 - Audio", "BreathLoopVolume", 0.8f,
            "The steady breathing (breathloop file) that rises as you stare at a Watcher and dies away as the stare meter drains.");
        StingVolume = cfg.Bind("6 - Audio", "StingVolume", 1f,
            "The sting when you have stared at a Watcher too long.");
        // Bound under 5 - Visuals although it sits among the audio entries here; the section
        // string, not the position, decides where it shows in the file.
        EyeBrighten = cfg.Bind("5 - Visuals", "EyeBrighten", 0.35f,
            "How much brighter a Watcher's eyes get as you stare at it (0 = not at all).");
        // Settings still at an old default move to the new default; values edited by hand are never touched.
        var migration = cfg.Bind("9 - Internal", "DefaultsVersion", 0,
            "Which default changes this file has had. Leave it alone.");
        // Step 1 example: MaxSlow stored as 0.7 becomes 0.6, while a stored 0.65 stays as it is.
        if (migration.Value < 1)
        {
            Migrate(MaxSlow, 0.7f);
            Migrate(StaminaDrain, 12f);
            Migrate(ApproachMultiplier, 2f);
            // Raising the version inside each step keeps the step from running again on later
            // starts.
            migration.Value = 1;
        }

        // Steps are checked in rising order and each sets the next version, so a file at version 2
        // runs only steps 3 and 4, and one at 4 runs none. A new step needs the next number, a
        // check for less than that number, and must come after the last one.
        if (migration.Value < 2)
        {
            // 60 and 10 are the old defaults; files still holding them move to the current 25 and
            // 5.
            Migrate(SafeSeconds, 60f);
            Migrate(SafeCloseSeconds, 10f);
            migration.Value = 2;
        }

        if (migration.Value < 3)
        {
            // 1.2 seconds is the old default; files still holding it move to 0.5.
            Migrate(FadeSeconds, 1.2f);
            migration.Value = 3;
        }

        if (migration.Value < 4)
        {
            // Step 4 moves the four stare values together: 4 to 2.4, 10 to 6, 3 to 0.8 and 2 to
            // 0.5.
            Migrate(StareLimitMin, 4f);
            Migrate(StareLimitMax, 10f);
            Migrate(StareLimitFloor, 3f);
            Migrate(StareNoticeSeconds, 2f);
            migration.Value = 4;
        }
    }

    /// <summary>
    /// Moves an entry to its current default only when its value still matches the given old
    /// default. Mathf.Approximately allows a tiny tolerance, so a float that went through the text
    /// file still matches. DefaultValue is typed as object, hence the cast. Assigning Value goes
    /// through the normal setter, so the entry reports the change like any other edit. Only float
    /// entries can be migrated this way.
    /// </summary>
    private static void Migrate(ConfigEntry<float> entry, float oldDefault)
    {
        if (Mathf.Approximately(entry.Value, oldDefault))
        {
            entry.Value = (float)entry.DefaultValue;
        }
    }

    /// <summary>
    /// Generic, so one helper binds float, bool, int and string entries alike. The null
    /// acceptable-value argument means BepInEx applies no range or list limit, so any value in the
    /// file is taken as is. The ConfigurationManagerAttributes tag with IsAdminOnly set is what
    /// separates these entries from the plainly bound Visuals and Audio ones.
    /// </summary>
    private static ConfigEntry<T> Synced<T>(ConfigFile cfg, string section, string key, T value, string description)
    {
        return cfg.Bind(section, key, value,
            new ConfigDescription(description, null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }
}
