using System.Collections.Generic;
using UnityEngine;

namespace Hufsa
{
    /// <summary>
    /// Single client-side brain for every effect she has on her presence: the cold drain and slow,
    /// the catch at close range, the forced weather, and the glow dimming in fog. Every value is
    /// recomputed each tick from the local player's distance to the nearest hunter.
    /// </summary>
    internal class HufsaAuraManager : MonoBehaviour
    {
        /// <summary>Multiplier on the local player's movement, read by the speed patch.</summary>
        internal static float LocalSpeedFactor = 1f;

        private float timer;
        private string forcedEnv;
        private bool templatePrepared;
        private readonly Dictionary<Heightmap.Biome, string> fogByBiome = new Dictionary<Heightmap.Biome, string>();

        // When a Watcher last counted, so her fog lingers for a while.
        private float lastWatcherSeen = float.MinValue;

        private float gameTransition = -1f;
        private float restoreTransitionAt = -1f;

        // Scales her glow down while foggy weather is in.
        internal static float GlowWeatherFactor = 1f;

        private void Update()
        {
            timer += Time.deltaTime;
            if (timer < 0.25f) return;
            timer = 0f;

            Player player = Player.m_localPlayer;
            LocalSpeedFactor = 1f;
            if (!player || player.IsDead())
            {
                SetWeather(null);
                return;
            }

            HufsaEntity nearest = null;
            float best = float.MaxValue;
            foreach (var h in HufsaEntity.Instances)
            {
                if (!h.IsHunter || h.Vanishing) continue;
                float d = Vector3.Distance(h.transform.position, player.transform.position);
                if (d < best) { best = d; nearest = h; }
            }

            if (nearest && best <= HufsaConfig.CatchRadius.Value && HufsaHuntState.IsHuntable(player))
            {
                Caught(player);
                return;
            }

            // The cold aura comes only from the hunter.
            float auraRadius = HufsaConfig.ColdRadius.Value;
            float chill = Falloff(nearest, best, auraRadius);

            // The closer the player is to her, the slower they move.
            if (nearest && best < auraRadius)
            {
                float c = Mathf.Pow(Mathf.Clamp01(1f - best / auraRadius), HufsaConfig.SlowCurve.Value);
                LocalSpeedFactor = 1f - HufsaConfig.MaxSlow.Value * c;
            }

            if (chill > 0f)
            {
                float stop = HufsaConfig.StaminaRegenStopRadius.Value;

                // Regen fades between the stop radius and the aura edge instead of cutting out.
                float regen = Mathf.Clamp01((best - stop) / Mathf.Max(auraRadius - stop, 1f));

                float drainStrength = Mathf.Clamp01(
                    1f - best / Mathf.Max(HufsaConfig.StaminaDrainRadius.Value, 0.1f));

                ApplyChill(player, nearest, chill, regen, drainStrength);
            }

            // Only a hunter that is not mild and within range brings her storm.
            if (HufsaConfig.WeatherEnabled.Value && nearest && !nearest.Mild && best < auraRadius)
                SetWeather(HufsaConfig.WeatherEnvironment.Value);
            // Otherwise recent Watchers bring the biome's fog.
            else if (HufsaConfig.WatcherFog.Value && FoggyWatcherRecently())
                SetWeather(FogEnvironment(player.transform.position));
            else
                SetWeather(null);
        }

        private void LateUpdate()
        {
            RestoreTransition();
            bool fog = IsFoggy();
            float want = fog ? HufsaConfig.FogGlow.Value : 1f;
            GlowWeatherFactor = Mathf.MoveTowards(GlowWeatherFactor, want, Time.deltaTime / 4f);
        }

        /// <summary>True while the current environment is misty or foggy.</summary>
        private static bool IsFoggy()
        {
            string env = HufsaEntity.CurrentWeather().ToLowerInvariant();
            return env.Contains("mist") || env.Contains("fog");
        }

        /// <summary>
        /// True while a Watcher that arrived with enough sightings behind her is present, and
        /// for a configurable while after.
        /// </summary>
        private bool FoggyWatcherRecently()
        {
            foreach (var h in HufsaEntity.Instances)
            {
                if (h.IsHunter || h.DreadAtArrival < HufsaConfig.WatcherFogFromSightings.Value) continue;
                lastWatcherSeen = Time.time;
                return true;
            }
            return Time.time - lastWatcherSeen < HufsaConfig.WatcherFogLinger.Value;
        }

        /// <summary>The biome's foggiest environment, cached per biome.</summary>
        private string FogEnvironment(Vector3 pos)
        {
            Heightmap.Biome biome = HufsaEntity.BiomeAt(pos);
            if (fogByBiome.TryGetValue(biome, out string old)) return old;

            // Pick the misty or foggy environment with the thickest night fog.
            string chosen = null;
            float thickest = -1f;
            if (EnvMan.instance)
                foreach (var s in EnvMan.instance.m_biomes)
                {
                    if (s.m_biome != biome) continue;
                    foreach (var e in s.m_environments)
                    {
                        string env = (e.m_environment ?? "").ToLowerInvariant();
                        if (e.m_env == null) continue;
                        if (env.Contains("mist") || env.Contains("fog"))
                            if (e.m_env.m_fogDensityNight > thickest)
                            {
                                thickest = e.m_env.m_fogDensityNight;
                                chosen = e.m_environment;
                            }
                    }
                }

            fogByBiome[biome] = chosen;
            HufsaPlugin.Log.LogInfo($"Hufsa fog for {biome}: {chosen ?? "none"}");
            return chosen;
        }

        /// <summary>0 outside the radius, peaking next to the copy that is drawing it.</summary>
        private static float Falloff(HufsaEntity nearest, float dist, float radius)
        {
            if (!nearest || radius <= 0f) return 0f;
            return Mathf.Pow(Mathf.Clamp01(1f - dist / radius), HufsaConfig.AuraCurve.Value);
        }

        private static void Caught(Player player)
        {
            var hit = new HitData();
            hit.m_damage.m_damage = 1000000f;
            hit.m_hitType = HitData.HitType.Freezing;
            hit.m_point = player.GetCenterPoint();
            player.ApplyDamage(hit, true, true);

            HufsaPlugin.Log.LogInfo("Hufsa caught the local player");
        }

        /// <summary>
        /// Adds or refreshes the chill status with the current cold, regen fraction, drain and
        /// approach multiplier.
        /// </summary>
        private void ApplyChill(Player player, HufsaEntity hufsa, float cold, float regen, float drain)
        {
            PrepareTemplate();

            SEMan sem = player.GetSEMan();
            var chill = sem.GetStatusEffect(SE_HufsaChill.Hash) as SE_HufsaChill;
            if (!chill) chill = sem.AddStatusEffect(SE_HufsaChill.Hash, true) as SE_HufsaChill;
            if (!chill) return;

            // Moving toward her strengthens the effect.
            Vector3 velocity = player.GetVelocity();
            velocity.y = 0f;
            Vector3 toHufsa = hufsa.transform.position - player.transform.position;
            toHufsa.y = 0f;
            float approach = velocity.magnitude > 0.5f
                ? Mathf.Max(0f, Vector3.Dot(velocity.normalized, toHufsa.normalized))
                : 0f;

            chill.ColdStrength = cold;
            chill.RegenFactor = regen;
            chill.DrainStrength = drain;
            chill.ApproachMultiplier = 1f + approach * (HufsaConfig.ApproachMultiplier.Value - 1f);
            chill.ResetTime();
        }

        /// <summary>
        /// Borrows the vanilla Freezing status's icon and start effects for the chill status, once.
        /// </summary>
        private void PrepareTemplate()
        {
            if (templatePrepared || !ObjectDB.instance) return;
            StatusEffect frost = ObjectDB.instance.GetStatusEffect(SE_HufsaChill.Hash);
            StatusEffect borrowed = ObjectDB.instance.GetStatusEffect("Freezing".GetStableHashCode());
            if (frost && borrowed)
            {
                frost.m_icon = borrowed.m_icon;
                frost.m_startEffects = borrowed.m_startEffects;
            }
            templatePrepared = true;
        }

        /// <summary>
        /// Forces one environment everywhere, with a long blend, and clears only its own force
        /// when she is gone, so leaving her restores whatever the world was already doing.
        /// </summary>
        private void SetWeather(string want)
        {
            EnvMan env = EnvMan.instance;
            if (!env || want == forcedEnv) return;

            if (forcedEnv != null && env.m_forceEnv == forcedEnv)
            {
                SlowTransition(env);
                env.SetForceEnvironment("");
            }
            forcedEnv = null;

            // Never fight an event or another mod's own weather override.
            if (!string.IsNullOrEmpty(want) && string.IsNullOrEmpty(env.m_forceEnv))
            {
                SlowTransition(env);
                env.SetForceEnvironment(want);
                forcedEnv = want;
            }
        }

        private void SlowTransition(EnvMan env)
        {
            if (gameTransition < 0f) gameTransition = env.m_transitionDuration;
            env.m_transitionDuration = Mathf.Max(gameTransition, HufsaConfig.WeatherFade.Value);
            restoreTransitionAt = Time.time + env.m_transitionDuration + 1f;
        }

        /// <summary>
        /// Puts the game's own blend time back once the slow fade is done.
        /// </summary>
        private void RestoreTransition()
        {
            if (restoreTransitionAt < 0f || Time.time < restoreTransitionAt) return;
            if (EnvMan.instance && gameTransition >= 0f)
                EnvMan.instance.m_transitionDuration = gameTransition;
            restoreTransitionAt = -1f;
        }

        private void OnDestroy()
        {
            SetWeather(null);
            if (EnvMan.instance && gameTransition >= 0f)
                EnvMan.instance.m_transitionDuration = gameTransition;
        }
    }
}
