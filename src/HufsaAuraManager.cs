/*
 * Applies Hunter effects to the local player four times a second. Each tick resets
 * LocalSpeedFactor to 1 and finds the nearest non-vanishing Hunter. A huntable player inside
 * CatchRadius is killed; otherwise the distance and cold radius give a slowdown plus chill,
 * stamina regen and drain values written into the SE_HufsaChill status effect. LateUpdate
 * separately eases GlowWeatherFactor by weather. Both factors are static fields.
 */
using UnityEngine;

namespace Hufsa
{
    /// <summary>
    /// Local-player side: finds the nearest Hunter and either kills the player (inside
    /// CatchRadius) or applies the slowdown and chill effect with a distance curve.
    /// </summary>
    internal class HufsaAuraManager : MonoBehaviour
    {
        private float timer;
        private bool templatePrepared;

        /// <summary>This period's movement multiplier.</summary>
        internal static float LocalSpeedFactor = 1f;

        /// <summary>
        /// Glow scale from the weather: 1 in clear weather, the configured fog value in
        /// mist or fog.
        /// </summary>
        internal static float GlowWeatherFactor = 1f;

        private void Update()
        {
            timer += Time.deltaTime;
            // Runs every 0.25 s. The timer restarts at zero, so leftover time is discarded.
            if (timer < 0.25f) return;
            timer = 0f;

            Player player = Player.m_localPlayer;
            // Reset before the early return, so a dead or missing player is never left slowed.
            LocalSpeedFactor = 1f;
            if (!player || player.IsDead()) return;

            HufsaEntity nearest = null;
            float nearestDist = float.MaxValue;
            foreach (HufsaEntity h in HufsaEntity.Instances)
            {
                // Only Hunters carry the cold.
                if (!h.IsHunter || h.Vanishing) continue;
                float d = Vector3.Distance(h.transform.position, player.transform.position);
                if (d < nearestDist) { nearestDist = d; nearest = h; }
            }

            // Catching is checked before any chill, and only for players that HufsaHuntState
            // accepts.
            if (nearest && nearestDist <= HufsaConfig.CatchRadius.Value && HufsaHuntState.IsHuntable(player))
            {
                Caught(player);
                return;
            }

            float cold = HufsaConfig.ColdRadius.Value;
            float chill = Falloff(nearest, nearestDist, cold);
            if (nearest && nearestDist < cold)
            {
                // With ColdRadius 20, distance 10 and SlowCurve 2, curve is 0.25, so a MaxSlow of
                // 0.4 gives a factor of 0.9.
                float curve = Mathf.Pow(Mathf.Clamp01(1f - nearestDist / cold), HufsaConfig.SlowCurve.Value);
                LocalSpeedFactor = 1f - HufsaConfig.MaxSlow.Value * curve;
            }

            // chill is 0 at or beyond the cold radius, or with no Hunter, so no chill is
            // applied there.
            if (chill > 0f)
            {
                float stop = HufsaConfig.StaminaRegenStopRadius.Value;
                // 0 inside the stop radius, rising to 1 at the cold radius: stop 5, cold 20 and
                // distance 12.5 give 0.5. The divisor is kept at 1 or more.
                float regen = Mathf.Clamp01((nearestDist - stop) / Mathf.Max(cold - stop, 1f));
                // 1 at the Hunter and 0 from StaminaDrainRadius outward. The 0.1 floor avoids
                // dividing by zero.
                float drain = Mathf.Clamp01(1f - nearestDist / Mathf.Max(HufsaConfig.StaminaDrainRadius.Value, 0.1f));
                ApplyChill(player, nearest, chill, regen, drain);
            }
        }

        /// <summary>Mist or fog moves the glow scale toward the configured fog value.</summary>
        private void LateUpdate()
        {
            float target = IsFoggy() ? HufsaConfig.FogGlow.Value : 1f;
            // Crossing a difference of 1 takes four seconds.
            GlowWeatherFactor = Mathf.MoveTowards(GlowWeatherFactor, target, Time.deltaTime / 4f);
        }

        private static bool IsFoggy()
        {
            // Weather is matched by name, ignoring case.
            string name = HufsaEntity.CurrentWeather().ToLowerInvariant();
            return name.Contains("mist") || name.Contains("fog");
        }

        private static float Falloff(HufsaEntity nearest, float dist, float radius)
        {
            if (!nearest || radius <= 0f) return 0f;
            // Shaped by AuraCurve: at half the radius with a curve of 2, this gives 0.25.
            return Mathf.Pow(Mathf.Clamp01(1f - dist / radius), HufsaConfig.AuraCurve.Value);
        }

        private static void Caught(Player player)
        {
            // Record the death before anything else.
            HufsaFrozenVictim.MarkLocalDeath(player);
            HitData hit = new HitData();
            hit.m_damage.m_damage = 1000000f;
            hit.m_hitType = HitData.HitType.Freezing; // "the frost took you"
            hit.m_point = player.GetCenterPoint();
            player.ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
            HufsaPlugin.Log.LogInfo("Hufsa caught the local player");
        }

        private void ApplyChill(Player player, HufsaEntity hufsa, float cold, float regen, float drain)
        {
            PrepareTemplate();
            SEMan seman = player.GetSEMan();
            SE_HufsaChill chill = seman.GetStatusEffect(SE_HufsaChill.Hash) as SE_HufsaChill;
            // The effect is added when absent and reused otherwise. If neither yields an
            // SE_HufsaChill, this tick applies no chill.
            if (!chill) chill = seman.AddStatusEffect(SE_HufsaChill.Hash, true, 0, 0f, -1) as SE_HufsaChill;
            if (!chill) return;

            Vector3 vel = player.GetVelocity();
            vel.y = 0;
            Vector3 dir = hufsa.transform.position - player.transform.position;
            dir.y = 0;
            // Cosine between horizontal velocity and the direction to the Hunter. It is ignored
            // below 0.5 m/s and floored at 0 when moving away.
            float approach = vel.magnitude > 0.5f ? Mathf.Max(0f, Vector3.Dot(vel.normalized, dir.normalized)) : 0f;

            chill.ColdStrength = cold;
            chill.RegenFactor = regen;
            chill.DrainStrength = drain;
            // Heading straight at the Hunter applies the full configured multiplier, and sideways
            // gives 1; a multiplier of 3 with approach 0.5 gives 2.
            chill.ApproachMultiplier = 1f + approach * (HufsaConfig.ApproachMultiplier.Value - 1f);
            chill.ResetTime();
        }

        private void PrepareTemplate()
        {
            // Waits for ObjectDB. After one attempt it is marked done, even if either effect was
            // missing.
            if (templatePrepared || !ObjectDB.instance) return;
            StatusEffect chill = ObjectDB.instance.GetStatusEffect(SE_HufsaChill.Hash);
            // Borrow the vanilla "Freezing" icon and start effects.
            StatusEffect freezing = ObjectDB.instance.GetStatusEffect("Freezing".GetStableHashCode());
            if (chill && freezing)
            {
                chill.m_icon = freezing.m_icon;
                chill.m_startEffects = freezing.m_startEffects;
            }
            templatePrepared = true;
        }
    }
}
