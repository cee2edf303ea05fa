/*
 * Tracks the local player's gaze on Watchers each frame and turns it into a meter. The meter fills
 * at the strongest Watcher's look rate and drains at a fixed share of the configured maximum
 * limit. When it reaches a noticed Watcher's limit, that Watcher either slips away or starts a
 * timed wind-up. During the wind-up the meter freezes and only the timer runs; when it ends, the
 * Watcher becomes a hunter. Update also drives three looping sounds whose levels ease toward
 * targets, and the static Instance and WindingUp let other code read the stare state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hufsa
{
    /// <summary>
    /// Stay still and hold a gaze on a Watcher and a meter fills.  Once it passes the
    /// Watcher's limit, the Watcher either slips away or winds up for a few seconds and
    /// then becomes a hunter.  Look away and the meter drains.  Also drives the looping
    /// drone and breath sounds.
    /// </summary>
    internal class HufsaStare : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; EyeGlow returns 1 while it is unset.
        /// </summary>
        internal static HufsaStare Instance;

        /// <summary>A Watcher that is winding up to hunt: eye bright, not yet moving.</summary>
        internal static HufsaEntity WindingUp;

        /// <summary>Where it becomes — fixed at the moment the meter fills, not wherever the player is now.</summary>
        private Vector3 windUpPos;

        /// <summary>
        /// Negative means no wind-up is running; Update tests for a value above zero to decide
        /// whether to only tick the timer.
        /// </summary>
        private float windUpEnds = -1f;

        /// <summary>Stare meter: fills while a Watcher is looked at, drains otherwise.</summary>
        public float Meter { get; private set; }
        /// <summary>Fill rate per second this frame; 0 while not looking or busy.</summary>
        public float Rate { get; private set; }
        /// <summary>True while a screen is open or the player is in combat — no fills then.</summary>
        public bool Busy { get; private set; }
        /// <summary>
        /// The last Watcher that drew a fill. It is kept while the player looks away, until it
        /// vanishes or is disabled, so Intensity and the breath loop still refer to it.
        /// </summary>
        public HufsaEntity Target { get; private set; }
        private void Awake() => Instance = this;

        /// <summary>
        /// Meter as a fraction of the target's limit, clamped to 0..1; the 0.1 floor avoids
        /// dividing by zero. Meter 3 with StareLimit 6 gives 0.5.
        /// </summary>
        public float Intensity => Target ? Mathf.Clamp01(Meter / Mathf.Max(0.1f, Target.StareLimit)) : 0f;

        /// <summary>Multiplier for a Watcher's eye light: brighter again while it is studying you.</summary>
        public static float EyeGlow(HufsaEntity e)
        {
            if (!Instance || !e) return 1f;
            if (e == WindingUp) return 4f;
            if (e != Instance.Target) return 1f;
            // With EyeBrighten 2 and Intensity 0.5 the glow is 1 + 2 * 0.5 = 2; negative config
            // values count as 0.
            return 1f + Mathf.Max(0f, HufsaConfig.EyeBrighten.Value) * Instance.Intensity;
        }

        private void Update()
        {
            var me = Player.m_localPlayer;
            // Sounds update before the dead or absent check so they can still fade out then.
            UpdateDrone(me);
            if (!me || me.IsDead())
            {
                Meter = 0f;
                Target = null;
                WindingUp = null;
                windUpEnds = -1f;
                return;
            }

            // While it winds up the meter stops; only the timer runs.
            if (windUpEnds > 0f)
            {
                // EndWindUp sets windUpEnds back to -1, so normal stare handling resumes on the
                // next frame.
                if (Time.time >= windUpEnds) EndWindUp(me);
                return;
            }

            Busy = IsBusy(me);

            // The Watcher looked at hardest this frame.
            HufsaEntity watcher = null;
            float rate = 0f;
            foreach (var e in HufsaEntity.Instances)
            {
                // The strict comparison against the running best means the earlier Watcher wins a
                // tie, and a Watcher with LookRate 0 is never picked.
                if (e.IsHunter || e.Vanishing || e.IsDebug || e.LookRate <= rate) continue;
                rate = e.LookRate;
                watcher = e;
            }

            // A screen that is up pauses the fill.
            if (Busy) rate = 0f;

            Rate = rate;
            // With no Watcher looked at, Target keeps the previous one, so Intensity and the
            // breath loop still follow it while the meter drains.
            if (watcher) Target = watcher;
            else if (Target)
            {
                // Stop remembering a Watcher that has let go of you or gone.
                if (Target.Vanishing || !Target.isActiveAndEnabled) Target = null;
            }

            // Drain speed is tied to the largest configured limit. With StareLimitMax 10 and
            // StareDrainSeconds 5, the meter drops 2 per second, so a full meter empties in 5 s
            // whatever the target's own limit.
            float limit = Mathf.Max(1f, HufsaConfig.StareLimitMax.Value);

            if (rate > 0f)
                Meter += rate * Time.deltaTime;
            else
                Meter = Mathf.Max(0f,
                    Meter - Time.deltaTime * limit / Mathf.Max(1f, HufsaConfig.StareDrainSeconds.Value));

            // Noticing and the limit are only checked on frames with an actual fill.
            if (!watcher || rate <= 0f) return;

            // A Watcher is noticed at the smaller of the notice setting and 60% of its limit: a
            // limit of 5 with a notice setting of 4 gives min(4, 3) = 3.
            if (!watcher.Noticed && Meter >= Mathf.Min(
                    HufsaConfig.StareNoticeSeconds.Value, watcher.StareLimit * 0.6f))
                watcher.MarkNoticed();

            // Because MarkNoticed runs just above, noticing and reaching the limit can both happen
            // in the same frame.
            if (watcher.Noticed && Meter >= watcher.StareLimit)
                LimitReached(me, watcher);
        }

        /// <summary>True while in combat, building, attacking or with any game screen up.</summary>
        private static bool IsBusy(Player me)
        {
            return HufsaEntity.LocalInCombat(me)
                || me.InPlaceMode() || me.InAttack()
                || InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible()
                || StoreGui.IsVisible() || TextInput.IsVisible()
                || (Console.instance != null && Console.IsVisible());
        }

        /// <summary>
        /// Resetting the meter and setting OverStared happen in both outcomes, before the hunt
        /// conditions are checked.
        /// </summary>
        private void LimitReached(Player me, HufsaEntity w)
        {
            Meter = 0f;
            w.OverStared = true;

            bool hufsaTime = HufsaEntity.IsHufsaTime(w.transform.position);
            // All five conditions must hold for a hunt; while AnyHunterLoaded reports a hunter, a
            // second one is not started.
            bool huntsNow = !w.HarmlessLesson
                && HufsaConfig.HunterEnabled.Value
                && hufsaTime
                && HufsaHuntState.IsHuntable(me)
                && !HufsaEntity.AnyHunterLoaded();

            if (!huntsNow)
            {
                HufsaPlugin.Log.LogInfo(w.HarmlessLesson
                    ? "Stared at the first Watcher too long: it slips away"
                    : "Stared at a Watcher too long, but it can't hunt you here and now: it slips away");
                w.SlipAway();
                return;
            }

            // Wind up: the Watcher becomes a hunter once the timer runs out.
            WindingUp = w;
            // The position is saved so EndWindUp still has a spawn point if the Watcher object is
            // destroyed during the wind-up.
            windUpPos = w.transform.position;
            // Taking the max keeps the range valid when WindUpMax is below WindUpMin: min 3 and
            // max 2 give a fixed 3-second wind-up.
            windUpEnds = Time.time + UnityEngine.Random.Range(
                HufsaConfig.WindUpMin.Value,
                Mathf.Max(HufsaConfig.WindUpMin.Value, HufsaConfig.WindUpMax.Value));

            HufsaSoundBank.PlayFrom(w.transform.position,
                HufsaSoundBank.Pick(HufsaSoundBank.Stings),
                HufsaConfig.StingVolume.Value, 1f);
            HufsaPlugin.Log.LogInfo("Stared at a Watcher too long: it is coming");
        }

        /// <summary>Turns the wound-up Watcher into a hunter.</summary>
        private void EndWindUp(Player me)
        {
            // State is cleared before the call, so the wind-up cannot fire again on the next
            // frame.
            var w = WindingUp;
            WindingUp = null;
            windUpEnds = -1f;
            // Falls back to the saved wind-up position when the Watcher object has been destroyed.
            HufsaEntity.BecomeHunter(w, w ? w.transform.position : windUpPos, me);
        }



        // --- soundscape ---
        // Looping sounds on the Ambient mixer group, so the game's audio settings drive them.
        private AudioSource drone, breathLoop, watcherDrone;
        /// <summary>
        /// Current loop levels, each eased a little every frame toward a wanted level in 0..1.
        /// </summary>
        private float droneVolume, breathLevel, watcherDroneVolume;

        /// <summary>The Watcher the ambient watcher-drone is up for — and stays on, fading, if it goes.</summary>
        private HufsaEntity droneOn;

        /// <summary>True while the held breath is clearly audible.</summary>
        public bool BreathingLoud => breathLevel > 0.15f;

        /// <summary>
        /// Works out a wanted level for each of the three loops and moves toward it with
        /// MoveTowards; each loop rises faster than it fades.
        /// </summary>
        private void UpdateDrone(Player me)
        {
            float want = 0f;
            if (me && !me.IsDead())
            {
                // A wind-up or a nearby hunter forces the full drone; the dread warning adds its
                // own 0..1 level.
                if (WindingUp) want = 1f;
                if (HufsaDread.Instance && HufsaDread.Instance.Warning)
                    want = Mathf.Max(want, HufsaDread.Instance.Warning01);
                if (HuntingNearby(me)) want = 1f;
            }

            // Rise over three seconds, fade over five.
            droneVolume = Mathf.MoveTowards(droneVolume, want, Time.deltaTime / (want > droneVolume ? 3f : 5f));
            Drive(ref drone, droneVolume, null, HufsaSoundBank.Drones, HufsaConfig.DroneVolume.Value);

            // --- the ambient hum of a Watcher you are not looking at.
            // Only the loudest Watcher hums.
            float wantW = 0f;
            HufsaEntity humWatcher = null;
            // No Watcher hums during a wind-up, so only the main drone plays then.
            if (me && !me.IsDead() && !WindingUp)
            {
                foreach (var e in HufsaEntity.Instances)
                {
                    if (e.IsHunter || e.Vanishing) continue;
                    float w = WatcherDroneLevel(me, e);
                    if (w > wantW) { wantW = w; humWatcher = e; }
                }
            }

            // Holding onto the Watcher that started it — and fading — keeps the hum from
            // flickering at the crossover.
            if (humWatcher) droneOn = humWatcher;
            // The hum rises from 0 to 1 over 1.5 s and fades over 3 s.
            watcherDroneVolume = Mathf.MoveTowards(watcherDroneVolume, wantW,
                Time.deltaTime / (wantW > watcherDroneVolume ? 1.5f : 3f));
            Drive(ref watcherDrone, watcherDroneVolume, droneOn, HufsaSoundBank.Drones,
                HufsaConfig.DroneVolume.Value);

            // --- the held breath.  Rises slowly.
            float wantB = 0f;
            // The breath starts above 10% intensity and is full at 100%: Intensity 0.55 gives
            // (0.55 - 0.1) / 0.9 = 0.5. During a wind-up it is always full.
            if (me && !me.IsDead() && Target && !Target.Vanishing)
                wantB = WindingUp ? 1f : Mathf.Clamp01((Intensity - 0.1f) / 0.9f);
            breathLevel = Mathf.MoveTowards(breathLevel, wantB, Time.deltaTime / (wantB > breathLevel ? 1f : 2.5f));
            // The breath comes from the stared-at Watcher, else the humming one.
            Drive(ref breathLoop, breathLevel, Target ? Target : droneOn, HufsaSoundBank.BreathLoops,
                HufsaConfig.BreathLoopVolume.Value);
        }

        /// <summary>How loud one Watcher's hum is at the player's distance.</summary>
        private static float WatcherDroneLevel(Player me, HufsaEntity e)
        {
            float d = Vector3.Distance(me.transform.position, e.transform.position);
            float sight = Mathf.Max(60f, HufsaConfig.SightRange.Value);
            float vanish = HufsaEntity.WatcherVanishDistanceAt(e.transform.position);
            // The hum is full inside the vanish distance and falls linearly to 0 at sight range,
            // which is at least 60 m. Vanish 20, sight 60 and distance 40 give 1 - 20/40 = 0.5.
            float hum = 1f - Mathf.Clamp01((d - vanish) / Mathf.Max(1f, sight - vanish));
            float seen = Mathf.Clamp01(Mathf.Max(e.SightVisible, e.SightFace));
            // Squaring steepens the fall-off, so 0.5 becomes 0.25; a Watcher that is not seen at
            // all still hums at 20%.
            return hum * hum * Mathf.Lerp(0.2f, 1f, seen);
        }

        /// <summary>
        /// Creates the loop on first need, then positions it, sets its volume and starts or stops
        /// it. src is passed by ref so the new source is stored in the caller's field.
        /// </summary>
        private void Drive(ref AudioSource src, float level, HufsaEntity from, List<AudioClip> clips, float volume)
        {
            if (!src)
            {
                if (level <= 0f) return;   // nothing playing and nothing due: make no GameObject
                var clip = HufsaSoundBank.Pick(clips);
                // With no clip available no source is made, and the next frame tries again.
                if (!clip) return;
                var go = new GameObject("HufsaLoop_" + clip.name);
                go.transform.SetParent(transform, false);
                src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.loop = true;
                src.playOnAwake = false;
                src.dopplerLevel = 0f;
                if (AudioMan.instance) src.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
            }

            // Placed a few metres out from the camera in the direction of `from`, so the
            // sound turns with the camera.  Without a source it plays as plain 2D.
            var cam = GameCamera.instance ? GameCamera.instance.transform : null;
            if (from && cam)
            {
                var d = from.transform.position - cam.position;
                // When the camera is within 1 m of the Watcher, the source sits at the camera
                // itself.
                src.transform.position = cam.position + (d.sqrMagnitude > 1f ? d.normalized * 5f : Vector3.zero);
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                // The source is 5 m out and the minimum distance is 10, so linear rolloff leaves
                // it at full volume; the 3D blend only supplies direction.
                src.minDistance = 10f;
                src.maxDistance = 40f;
            }
            else
            {
                src.spatialBlend = 0f;
            }

            // Muted entirely when sounds are off in the config.
            src.volume = level * Mathf.Max(0f, volume) * (HufsaConfig.SoundsEnabled.Value ? 1f : 0f);

            // Play and Stop are only called when the level crosses 0.001, so a running loop is not
            // restarted every frame.
            if (level > 0.001f && !src.isPlaying) src.Play();
            else if (level <= 0.001f && src.isPlaying) src.Stop();
        }

        /// <summary>
        /// True if any hunter that is not vanishing stands strictly within WarningDistance; squared
        /// distances save a square root.
        /// </summary>
        private static bool HuntingNearby(Player me)
        {
            float r = HufsaConfig.WarningDistance.Value;
            foreach (var e in HufsaEntity.Instances)
                if (e.IsHunter && !e.Vanishing
                    && (e.transform.position - me.transform.position).sqrMagnitude < r * r) return true;
            return false;
        }
    }
}
