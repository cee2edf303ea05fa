// Stand-in for what a character leaves or carries besides itself: Ragdoll (the body left at death,
// set up from its owner's speed and looks, removed after its time), TombStone (marks where a
// player died, with their name and id in its ZDO), the creature
// parts the mod only removes (Tameable, Procreation, Growup, LevelEffects) and Ship (a vehicle a player can
// stand on or sit in).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public EffectList m_removeEffect = new EffectList();

    [NonSerialized] public Vector3 m_velocity;
    [NonSerialized] public string m_ownerName = "";
    private ZNetView m_nview;
    private float m_time;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // The body keeps its owner's last speed and wears their look.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Vector3 velocity, Character owner)
    {
        m_velocity = velocity;
        foreach (Rigidbody body in GetComponentsInChildren<Rigidbody>()) body.linearVelocity = velocity;
        if (!owner) return;
        m_ownerName = owner is Player p ? p.GetPlayerName() : owner.m_name;
        VisEquipment mine = GetComponent<VisEquipment>();
        VisEquipment theirs = owner.GetComponent<VisEquipment>();
        if (mine && theirs) mine.CopyLook(theirs);
    }

    private void Update()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        m_time += Time.deltaTime;
        if (m_time < m_ttl) return;
        m_removeEffect?.Create(transform.position, transform.rotation);
        if (m_nview && m_nview.IsValid()) m_nview.Destroy();
        else Object.Destroy(gameObject);
        enabled = false;
    }
}

public class TombStone : MonoBehaviour, Hoverable
{
    private static readonly int s_ownerNameKey = "ownerName".GetStableHashCode();
    private static readonly int s_ownerKey = "owner".GetStableHashCode();

    public string m_text = "Tombstone";

    private ZNetView m_nview;
    private string m_ownerName = "";
    private long m_owner;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName ?? "";
        m_owner = ownerUID;
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(s_ownerNameKey, m_ownerName);
        m_nview.GetZDO().Set(s_ownerKey, ownerUID);
    }

    public string GetOwnerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_ownerNameKey, m_ownerName) : m_ownerName;

    public string GetHoverName() => GetOwnerName();

    public string GetHoverText() => m_text + " of " + GetOwnerName();
}

public class Tameable : MonoBehaviour
{
}

// Breeding of tamed creatures (not simulated).
public class Procreation : MonoBehaviour
{
}

// A young creature growing into its adult prefab (not simulated).
public class Growup : MonoBehaviour
{
}

// The look of a creature's higher levels (not simulated).
public class LevelEffects : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}
