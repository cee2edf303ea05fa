// Stand-in for the game's Character: a living thing with a faction, health (kept in its ZDO),
// resistances, status effects (SEMan, updated every frame) and kinematic movement. The owner moves
// it each physics step by its move direction at walk/jog/run/swim speed (status effects may change
// the speed), easing by m_acceleration, turning toward its look direction at m_turnSpeed, stopped
// by solid colliders (unless their collision with its body is ignored), following the ground
// (terrain height from ZoneSystem, or a floor or rock under it) and swimming at the water surface.
// A kinematic body is left to whoever moves it by hand. Damage goes to the owner, applies the
// resistances and at zero health the character dies: death effects (a ragdoll set up from it),
// loot, then removal (players stay, dead).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
        TrainingDummy
    }

    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly int s_tamedKey = "tamed".GetStableHashCode();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_staggerDamageFactor;
    public bool m_tolerateWater = true;
    public Transform m_eye;

    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_swimSpeed = 2f;
    public float m_turnSpeed = 300f;
    // share of the gap to the wanted velocity closed per 0.02 s step (1 or more: at once)
    public float m_acceleration = 1f;
    // how deep the feet hang below the water surface while swimming
    public float m_swimDepth = 1.5f;
    public bool m_canSwim = true;

    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();

    public Action m_onDeath;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public SEMan m_seman;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public HitData m_lastHit;
    [NonSerialized] protected CapsuleCollider m_collider;

    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir;
    protected bool m_run;
    protected bool m_walk;
    protected Vector3 m_currentVel;
    protected bool m_dead;
    protected bool m_swimming;
    private float m_localHealth = -1f;
    private bool m_localTamed;

    private const float StepHeight = 0.5f;
    private const float StepDown = 3f;
    private static int s_blockMask;
    private static int s_floorMask;
    private static readonly Collider[] s_overlap = new Collider[64];
    private static readonly RaycastHit[] s_rayHits = new RaycastHit[32];

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_seman = new SEMan(this);
        if (m_nview) m_nview.Register<HitData>("Damage", RPC_Damage);
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void Update()
    {
        if (IsDead()) return;
        m_seman.Update(Time.deltaTime);
    }

    protected virtual void FixedUpdate()
    {
        if (IsDead() || !IsOwner() || (m_body && m_body.isKinematic))
        {
            m_currentVel = Vector3.zero;
            return;
        }
        UpdateMotion(Time.fixedDeltaTime);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    // ---- identity and network ----

    public virtual bool IsPlayer() => false;

    public virtual bool IsDead() => m_dead;

    // Without a live ZDO the character is this process's own.
    public bool IsOwner() => !(m_nview && m_nview.IsValid()) || m_nview.IsOwner();

    public long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public bool IsTamed() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetBool(s_tamedKey, false) : m_localTamed;

    public SEMan GetSEMan() => m_seman;

    public virtual string GetHoverName() => m_name;

    public virtual string GetHoverText() => GetHoverName();

    // ---- health and damage ----

    public float GetMaxHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;

    public float GetHealth()
    {
        if (m_nview && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
        return m_localHealth < 0f ? m_health : m_localHealth;
    }

    public void SetHealth(float health)
    {
        health = Mathf.Min(health, GetMaxHealth());
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_localHealth = health;
    }

    // A hit is handled by the character's owner (at once when this peer owns it).
    public void Damage(HitData hit)
    {
        if (hit == null || IsDead()) return;
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("Damage", hit);
        else RPC_Damage(0L, hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || !IsOwner()) return;
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier mod);
        m_lastHit = hit;
        ApplyDamage(hit, true, true, mod);
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (hit == null || IsDead()) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        if (triggerEffects) m_hitEffects?.Create(hit.m_point, Quaternion.identity, transform);
        float health = GetHealth() - damage;
        SetHealth(health);
        if (health <= 0f) OnDeath();
    }

    // Death effects (any ragdoll among them set up from this body), loot, then the character is
    // removed; a player's object stays, dead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        Vector3 velocity = m_currentVel;
        m_moveDir = Vector3.zero;
        m_currentVel = Vector3.zero;
        GameObject[] made = m_deathEffects != null ? m_deathEffects.Create(transform.position, transform.rotation, transform) : new GameObject[0];
        foreach (GameObject go in made)
        {
            Ragdoll ragdoll = go ? go.GetComponent<Ragdoll>() : null;
            if (ragdoll) ragdoll.Setup(velocity, this);
        }
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop) drop.OnDeath();
        m_seman.RemoveAllStatusEffects(true);
        m_onDeath?.Invoke();
        if (IsPlayer()) return;
        if (m_nview && m_nview.IsValid()) m_nview.Destroy();
        else Object.Destroy(gameObject);
    }

    // ---- movement ----

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    public void SetRun(bool run) => m_run = run;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => m_lookDir = dir;

    public Vector3 GetVelocity() => m_currentVel;

    public Vector3 GetCenterPoint() => m_collider ? m_collider.bounds.center : transform.position + Vector3.up;

    protected virtual bool CanRun() => true;

    protected virtual void OnRunning(float dt, Vector3 dir)
    {
    }

    protected float GetBaseSpeed()
    {
        if (m_swimming) return m_swimSpeed;
        if (m_run && CanRun()) return m_runSpeed;
        return m_walk ? m_walkSpeed : m_speed;
    }

    private void UpdateMotion(float dt)
    {
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        if (dir.sqrMagnitude > 1f) dir.Normalize();
        bool running = !m_swimming && m_run && CanRun() && dir.sqrMagnitude > 0.01f;
        float baseSpeed = GetBaseSpeed();
        float speed = baseSpeed;
        m_seman.ModifySpeed(baseSpeed, ref speed, dir);
        if (running) OnRunning(dt, dir);

        Vector3 flatVel = new Vector3(m_currentVel.x, 0f, m_currentVel.z);
        Vector3 vel = Vector3.Lerp(flatVel, dir * Mathf.Max(0f, speed), Mathf.Clamp01(m_acceleration * dt / 0.02f));
        Vector3 pos = transform.position;
        Vector3 next = pos + vel * dt;
        if (vel.sqrMagnitude > 1e-8f && Blocked(pos, next))
        {
            // slide along what is in the way, one axis at a time
            Vector3 alongX = new Vector3(next.x, pos.y, pos.z);
            Vector3 alongZ = new Vector3(pos.x, pos.y, next.z);
            if (!Blocked(pos, alongX)) next = alongX;
            else if (!Blocked(pos, alongZ)) next = alongZ;
            else next = pos;
        }

        bool moved = (new Vector3(next.x - pos.x, 0f, next.z - pos.z)).sqrMagnitude > 1e-10f;
        if (SurfaceAt(next, pos.y, out float surface))
        {
            float swimLevel = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel - m_swimDepth : float.MinValue;
            m_swimming = m_canSwim && surface < swimLevel;
            float y = m_swimming ? swimLevel : surface;
            // standing still, it stays where it was put unless that is under the surface
            if (moved || next.y < y) next.y = y;
        }
        m_currentVel = (next - pos) / dt;
        transform.position = next;
        if (m_body) m_body.linearVelocity = m_currentVel;

        Vector3 face = m_lookDir.sqrMagnitude > 0.0001f ? m_lookDir : dir;
        face.y = 0f;
        if (face.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(face.normalized), m_turnSpeed * dt);
        }
    }

    private bool Ignored(Collider c)
    {
        return !c || c.isTrigger || c.transform.IsChildOf(transform)
               || (m_collider && Physics.GetIgnoreCollision(m_collider, c))
               || c.GetComponentInParent<Character>();
    }

    // The walking surface under p: the terrain, or the highest floor, rock or deck found from a
    // step above the feet down to StepDown below them.
    private bool SurfaceAt(Vector3 p, float feet, out float height)
    {
        height = 0f;
        if (!ZoneSystem.instance || !ZoneSystem.instance.GetGroundHeight(p, out height)) return false;
        if (s_floorMask == 0) s_floorMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
        Vector3 from = new Vector3(p.x, feet + StepHeight, p.z);
        int n = Physics.RaycastNonAlloc(from, Vector3.down, s_rayHits, StepHeight + StepDown, s_floorMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            if (Ignored(s_rayHits[i].collider)) continue;
            height = Mathf.Max(height, s_rayHits[i].point.y);
            break;
        }
        return true;
    }

    // True when the body, moved from "from" to "to", would push further into a solid collider
    // (pulling out of one is always allowed). Without a capsule nothing blocks it.
    private bool Blocked(Vector3 from, Vector3 to)
    {
        if (!m_collider || !m_collider.enabled) return false;
        if (s_blockMask == 0) s_blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
        Vector3 scale = transform.lossyScale;
        float r = m_collider.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        float h = Mathf.Max(m_collider.height * Mathf.Abs(scale.y), 2f * r);
        Vector3 centre = transform.TransformPoint(m_collider.center) - transform.position;
        float low = centre.y - h * 0.5f + r;
        float high = centre.y + h * 0.5f - r;
        low = Mathf.Min(Mathf.Max(low, StepHeight + r), high);
        int samples = Mathf.Clamp(Mathf.CeilToInt((high - low) / Mathf.Max(r, 0.1f)) + 1, 1, 4);
        for (int s = 0; s < samples; s++)
        {
            float y = samples == 1 ? low : Mathf.Lerp(low, high, s / (float)(samples - 1));
            Vector3 offset = new Vector3(centre.x, y, centre.z);
            Vector3 atNew = to + offset;
            Vector3 atOld = from + offset;
            int n = Physics.OverlapSphereNonAlloc(atNew, r, s_overlap, s_blockMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = s_overlap[i];
                if (Ignored(c)) continue;
                float dNew = (c.ClosestPoint(atNew) - atNew).magnitude;
                float dOld = (c.ClosestPoint(atOld) - atOld).magnitude;
                if (dNew < dOld - 1e-4f) return true;
            }
        }
        return false;
    }
}
