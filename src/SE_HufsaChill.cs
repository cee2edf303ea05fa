/*
 * The Hunter's chill on the local player. HufsaAuraManager writes its strengths four times a
 * second and resets its time, so it holds while a Hunter is near and runs out m_ttl after the
 * last write. The game asks it for stamina regeneration and movement speed; each update it
 * also drains stamina from a player within StaminaDrainRadius. HufsaPrefabs.Register creates
 * the template and adds it to ObjectDB through Jotunn.
 */
using UnityEngine;

namespace Hufsa
{
    /// <summary>
    /// Status effect carrying the cold: regeneration cut, stamina drain and the slowdown.
    /// </summary>
    internal class SE_HufsaChill : StatusEffect
    {
        /// <summary>Stable hash of the name Register gives the template.</summary>
        public static readonly int Hash = "SE_HufsaChill".GetStableHashCode();

        /// <summary>
        /// How hard the cold bites, 0 to 1 (AuraCurve over the cold radius). Kept for readers;
        /// the effects below each have their own value.
        /// </summary>
        public float ColdStrength;
        /// <summary>Stamina regeneration multiplier: 0 inside StaminaRegenStopRadius, 1 at the cold's edge.</summary>
        public float RegenFactor = 1f;
        /// <summary>Drain share: 1 at the Hunter, 0 from StaminaDrainRadius outward.</summary>
        public float DrainStrength;
        /// <summary>1 sideways or away, up to the configured ApproachMultiplier heading straight at the Hunter.</summary>
        public float ApproachMultiplier = 1f;

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Only players have stamina to lose. With the defaults, point blank while walking
            // at the Hunter costs 10 × 1 × 1.75 = 17.5 per second.
            if (DrainStrength <= 0f || !(m_character is Player player)) return;
            player.UseStamina(HufsaConfig.StaminaDrain.Value * DrainStrength * ApproachMultiplier * dt);
        }

        public override void ModifyStaminaRegen(ref float staminaRegen)
        {
            staminaRegen *= RegenFactor;
        }

        // Walk, jog and sprint all pass through here. The factor is the aura's for the local
        // player, the only character this effect is ever added to.
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed *= HufsaAuraManager.LocalSpeedFactor;
        }
    }
}
