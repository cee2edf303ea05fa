// Stand-in for the game's items, drops and breakables: EffectList (prefabs instantiated together
// at a point), ItemDrop (an item lying in the world with its ItemData: stack, quality, shared
// data), DropTable (weighted random drops), DropOnDestroyed (drops a table when its object
// breaks), CharacterDrop (a creature's loot on death) and Destructible (a breakable thing with
// health in its ZDO, resistances, a minimum tool tier, hit and destroy effects).
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>
/// Breakable objects and dying creatures turn into loose items here. A hit on a Destructible is
/// handled by the object's owner: it is skipped below the minimum tool tier, resistances are
/// applied to a copy, and chop and pickaxe damage count too. Health is kept in the ZDO when there
/// is one. At zero health, destroy effects play, DropOnDestroyed rolls its DropTable, tallies the
/// identical prefabs and passes them to ItemDrop.Spawn. Spawn splits an amount into stacks no
/// larger than the prefab's max stack size and scatters them within half a unit of the point.
/// CharacterDrop follows the same spawning path from the creature's centre when it dies.
/// </summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_randomRotation;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        if (m_effectPrefabs == null) return false;
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e != null && e.m_enabled && e.m_prefab) return true;
        }
        return false;
    }

    // Instantiates every enabled effect (of the variant, when one is asked for) at the point;
    // attached ones go under the parent.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || !e.m_prefab) continue;
            if (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant) continue;
            Quaternion rot = e.m_randomRotation ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) : baseRot;
            GameObject go = Object.Instantiate(e.m_prefab, basePos, rot);
            if (e.m_scale)
            {
                go.transform.localScale = e.m_prefab.transform.localScale * scale;
            }
            if (e.m_attach && baseParent)
            {
                go.transform.SetParent(baseParent, true);
                if (e.m_inheritParentRotation) go.transform.rotation = baseParent.rotation;
                if (e.m_inheritParentScale) go.transform.localScale = Vector3.one;
            }
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class ItemDrop : MonoBehaviour
{
    public enum ItemType
    {
        None,
        Material,
        Consumable,
        OneHandedWeapon,
        Bow,
        Shield,
        Helmet,
        Chest,
        Ammo,
        Customization,
        Legs,
        Hands,
        Trophy,
        TwoHandedWeapon,
        Torch,
        Misc,
        Shoulder,
        Utility,
        Tool,
        Attach_Atgeir,
        Fish,
        TwoHandedWeaponLeft,
        AmmoNonEquipable,
        Trinket
    }

    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
    }

    public ItemData m_itemData = new ItemData();

    private static readonly int s_stackKey = "stack".GetStableHashCode();
    private static readonly int s_qualityKey = "quality".GetStableHashCode();

    [NonSerialized] public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_itemData.m_dropPrefab && ZNetScene.instance)
        {
            m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
        }
        if (m_nview && m_nview.IsValid())
        {
            // a stack already in the world reads back what its ZDO holds
            ZDO zdo = m_nview.GetZDO();
            m_itemData.m_stack = zdo.GetInt(s_stackKey, m_itemData.m_stack);
            m_itemData.m_quality = zdo.GetInt(s_qualityKey, m_itemData.m_quality);
        }
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(s_stackKey, m_itemData.m_stack);
    }

    // Puts stacks of an item prefab into the world at a point, splitting at the item's stack size.
    internal static List<GameObject> Spawn(GameObject prefab, int amount, Vector3 pos)
    {
        var made = new List<GameObject>();
        if (!prefab) return made;
        ItemDrop template = prefab.GetComponent<ItemDrop>();
        int maxStack = template ? Mathf.Max(1, template.m_itemData.m_shared.m_maxStackSize) : 1;
        while (amount > 0)
        {
            int stack = Mathf.Min(amount, maxStack);
            amount -= stack;
            Vector2 off = Random.insideUnitCircle * 0.5f;
            GameObject go = Object.Instantiate(prefab, pos + new Vector3(off.x, 0f, off.y), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop) drop.SetStack(stack);
            made.Add(go);
        }
        return made;
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public bool IsEmpty() => m_drops == null || m_drops.Count == 0;

    // One entry per item unit: m_dropMin..m_dropMax weighted rolls, each a stack of
    // m_stackMin..m_stackMax of the picked item (m_oneOfEach: an entry is picked at most once).
    public List<GameObject> GetDropList()
    {
        var result = new List<GameObject>();
        if (IsEmpty() || Random.value > m_dropChance) return result;
        var pool = new List<DropData>(m_drops);
        int rolls = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < rolls && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData d in pool) total += Mathf.Max(0f, d.m_weight);
            float pick = Random.Range(0f, total);
            int chosen = pool.Count - 1;
            float acc = 0f;
            for (int j = 0; j < pool.Count; j++)
            {
                acc += Mathf.Max(0f, pool[j].m_weight);
                if (pick <= acc)
                {
                    chosen = j;
                    break;
                }
            }
            DropData drop = pool[chosen];
            int amount = Random.Range(Mathf.Max(1, drop.m_stackMin), Mathf.Max(drop.m_stackMin, drop.m_stackMax) + 1);
            for (int n = 0; n < amount; n++)
            {
                if (drop.m_item) result.Add(drop.m_item);
            }
            if (m_oneOfEach) pool.RemoveAt(chosen);
        }
        return result;
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;

    // Called as its object breaks: the rolled items are dropped where it stood.
    public List<GameObject> OnDestroyed()
    {
        var made = new List<GameObject>();
        if (m_dropWhenDestroyed == null) return made;
        Vector3 at = transform.position + Vector3.up * m_spawnYOffset;
        foreach (KeyValuePair<GameObject, int> stack in Count(m_dropWhenDestroyed.GetDropList()))
        {
            made.AddRange(ItemDrop.Spawn(stack.Key, stack.Value, at));
        }
        return made;
    }

    internal static List<KeyValuePair<GameObject, int>> Count(List<GameObject> items)
    {
        var counts = new List<KeyValuePair<GameObject, int>>();
        foreach (GameObject item in items)
        {
            int i = counts.FindIndex(kv => kv.Key == item);
            if (i < 0) counts.Add(new KeyValuePair<GameObject, int>(item, 1));
            else counts[i] = new KeyValuePair<GameObject, int>(item, counts[i].Value + 1);
        }
        return counts;
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        if (!m_dropsEnabled) return list;
        foreach (Drop d in m_drops)
        {
            if (d == null || !d.m_prefab || Random.value > d.m_chance) continue;
            int amount = Random.Range(d.m_amountMin, Mathf.Max(d.m_amountMin, d.m_amountMax) + 1);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }

    // The creature died: its loot goes to the ground where it fell.
    public void OnDeath()
    {
        Character c = GetComponent<Character>();
        Vector3 at = c ? c.GetCenterPoint() : transform.position;
        foreach (KeyValuePair<GameObject, int> d in GenerateDropList()) ItemDrop.Spawn(d.Key, d.Value, at);
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 1f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public float m_hitNoise;
    public float m_destroyNoise;
    public GameObject m_spawnWhenDestroyed;

    public Action m_onDestroyed;

    [NonSerialized] public ZNetView m_nview;
    private bool m_destroyed;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public float GetHealth()
    {
        return m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    }

    private void SetHealth(float health)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_health = health;
    }

    // A hit is handled by the object's owner (here at once when this peer owns it).
    public void Damage(HitData hit)
    {
        if (m_destroyed || hit == null) return;
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
        else RPC_Damage(0L, hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_destroyed || (m_nview && m_nview.IsValid() && !m_nview.IsOwner())) return;
        if (hit.m_toolTier < m_minToolTier) return; // too hard for this tool
        HitData applied = hit.Clone();
        applied.ApplyResistance(m_damages, out _);
        float damage = applied.GetTotalDamage() + applied.m_damage.m_chop + applied.m_damage.m_pickaxe;
        if (damage <= 0f) return;
        m_hitEffect?.Create(hit.m_point, Quaternion.identity, transform);
        float health = GetHealth() - damage;
        SetHealth(health);
        if (health <= 0f) Destroy(hit);
    }

    private void Destroy(HitData hit)
    {
        m_destroyed = true;
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
        if (drops) drops.OnDestroyed();
        if (m_spawnWhenDestroyed) Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        m_onDestroyed?.Invoke();
        if (m_nview && m_nview.IsValid()) m_nview.Destroy();
        else Object.Destroy(gameObject);
    }
}
