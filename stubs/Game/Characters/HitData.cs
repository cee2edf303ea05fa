// Stand-in for the game's HitData: one hit's damage by type (DamageTypes), where and from which
// direction it landed, what kind of hit it was, the tool tier and who dealt it (kept as the
// attacker's ZDOID and found again through ZNetScene). DamageModifiers scale each damage type
// (ApplyResistance) as a character's or a destructible's resistances do.
using System;
using UnityEngine;

public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Water,
        Smoke,
        EdgeOfWorld,
        Impact,
        Cart,
        Tree,
        Self,
        Structural,
        Turret,
        Boat,
        Stalagtite,
        Catapult,
        CinderFire,
        AshlandsOcean
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        // What hurts a character: everything except the tool damages (chop, pickaxe).
        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        // How much of a damage passes a modifier.
        public static float Factor(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                default: return 1f;
            }
        }

        // Scales each damage type by its modifier; "significant" is the modifier of the largest
        // damage that had one (Normal when none did).
        public DamageTypes Apply(DamageTypes d, out DamageModifier significant)
        {
            significant = DamageModifier.Normal;
            float largest = 0f;
            d.m_blunt = Scale(d.m_blunt, m_blunt, ref largest, ref significant);
            d.m_slash = Scale(d.m_slash, m_slash, ref largest, ref significant);
            d.m_pierce = Scale(d.m_pierce, m_pierce, ref largest, ref significant);
            d.m_chop = Scale(d.m_chop, m_chop, ref largest, ref significant);
            d.m_pickaxe = Scale(d.m_pickaxe, m_pickaxe, ref largest, ref significant);
            d.m_fire = Scale(d.m_fire, m_fire, ref largest, ref significant);
            d.m_frost = Scale(d.m_frost, m_frost, ref largest, ref significant);
            d.m_lightning = Scale(d.m_lightning, m_lightning, ref largest, ref significant);
            d.m_poison = Scale(d.m_poison, m_poison, ref largest, ref significant);
            d.m_spirit = Scale(d.m_spirit, m_spirit, ref largest, ref significant);
            return d;
        }

        private static float Scale(float value, DamageModifier mod, ref float largest, ref DamageModifier significant)
        {
            if (value > largest && mod != DamageModifier.Normal)
            {
                largest = value;
                significant = mod;
            }
            return value * Factor(mod);
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
    public short m_toolTier;
    public ZDOID m_attacker = ZDOID.None;

    // The attacker when it has no ZDO to be found by (a character outside a session).
    private Character m_attackerCharacter;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significant)
    {
        m_damage = modifiers.Apply(m_damage, out significant);
    }

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (!m_attacker.IsNone() && ZNetScene.instance)
        {
            GameObject go = ZNetScene.instance.FindInstance(m_attacker);
            if (go) return go.GetComponent<Character>();
        }
        return m_attackerCharacter ? m_attackerCharacter : null;
    }

    public HitData Clone() => (HitData)MemberwiseClone();
}
