// Stand-in for the game's status effects: StatusEffect (a timed effect on a character with hooks
// that modify stamina regeneration, movement speed and run drain), SEMan (a character's set of
// active effects: added from a template or from ObjectDB by name hash as a copy, updated each frame,
// removed once done) and ObjectDB (the game's item and status-effect tables).
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();

    [NonSerialized] public float m_time;
    [NonSerialized] public Character m_character;
    [NonSerialized] private GameObject[] m_startEffectInstances;

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (character && m_startEffects != null && m_startEffects.HasEffects())
        {
            m_startEffectInstances = m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
        }
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public void ResetTime() => m_time = 0f;

    public int NameHash() => name.GetStableHashCode();

    public virtual void Stop()
    {
        if (m_startEffectInstances != null)
        {
            foreach (GameObject go in m_startEffectInstances)
            {
                if (go) Object.Destroy(go);
            }
            m_startEffectInstances = null;
        }
        if (m_character && m_stopEffects != null && m_stopEffects.HasEffects())
        {
            m_stopEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation);
        }
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
    }

    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
    }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    // A copy of the template goes on the character; an effect already there is kept (its time
    // restarted when asked) and returned.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        // itemLevel and skillLevel are ignored in this stub, so every copy starts at the
        // template's own values; the game passes these levels on to the new effect.
        if (!statusEffect) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect copy = Object.Instantiate(statusEffect);
        copy.name = statusEffect.name; // the copy answers to the template's name hash
        copy.m_time = 0f;
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = 0)
    {
        // worldLevel is ignored here as well, and only the name hash picks the template.
        if (nameHash == 0 || !ObjectDB.instance) return null;
        StatusEffect template = ObjectDB.instance.GetStatusEffect(nameHash);
        return template ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se && se.NameHash() == nameHash) return se;
        }
        return null;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (!se || !m_statusEffects.Remove(se)) return false;
        if (!quiet) se.Stop();
        Object.Destroy(se);
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) RemoveStatusEffect(se, quiet);
    }

    // Each effect runs its time; those that are done are stopped and removed.
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            if (!se)
            {
                m_statusEffects.Remove(se);
                continue;
            }
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se);
        }
    }

    public void ModifyStaminaRegen(ref float staminaRegen)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se) se.ModifyStaminaRegen(ref staminaRegen);
        }
    }

    public void ModifySpeed(float baseSpeed, ref float speed, Vector3 dir)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se) se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
        }
    }

    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se) se.ModifyRunStaminaDrain(baseDrain, ref drain, dir);
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB s_instance;
    public static ObjectDB instance => s_instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
        {
            if (se && se.NameHash() == nameHash) return se;
        }
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
        {
            if (item && Utils.GetPrefabName(item).GetStableHashCode() == hash) return item;
        }
        return null;
    }
}
