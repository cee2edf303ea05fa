// Stand-in for the game's creature AI: BaseAI (senses by view and hearing range, straight-line
// MoveTo/StopMoving steering of its Character, keeping out of water when told to, the creature it
// targets) and MonsterAI (once a second, on the owner, picks the nearest enemy it can see or hear
// as its target and drops targets that died or got away). Attacks are not simulated; movement is
// whatever the creature's own behaviour asks for.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 10f;
    public bool m_avoidWater = true;
    public bool m_avoidFire;
    public bool m_afraidOfFire;

    [NonSerialized] protected Character m_character;
    [NonSerialized] protected ZNetView m_nview;
    [NonSerialized] protected Character m_targetCreature;

    private static int s_sightMask;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    protected virtual void FixedUpdate()
    {
        if (!m_character || m_character.IsDead() || !m_character.IsOwner()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    protected virtual void UpdateAI(float dt)
    {
        if (m_targetCreature && m_targetCreature.IsDead()) m_targetCreature = null;
    }

    public static List<BaseAI> GetAllInstances() => s_instances;

    public Character GetTargetCreature() => m_targetCreature ? m_targetCreature : null;

    // Steers straight at the point; true once within dist of it (flat distance).
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (!m_character) return false;
        Vector3 delta = point - transform.position;
        delta.y = 0f;
        if (delta.magnitude <= Mathf.Max(dist, 0.05f))
        {
            StopMoving();
            return true;
        }
        Vector3 dir = delta.normalized;
        if (m_avoidWater && IsWater(transform.position + dir * 2f))
        {
            StopMoving();
            return false;
        }
        m_character.SetRun(run);
        m_character.SetMoveDir(dir);
        m_character.SetLookDir(dir);
        return false;
    }

    public void StopMoving()
    {
        if (m_character) m_character.SetMoveDir(Vector3.zero);
    }

    private static bool IsWater(Vector3 p)
    {
        return ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(p, out float h) && h < ZoneSystem.instance.m_waterLevel;
    }

    // Players, their tamed creatures and what they spawn are on one side, everything else on the other.
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        return PlayerSide(a) != PlayerSide(b);
    }

    private static bool PlayerSide(Character c)
    {
        return c.m_faction == Character.Faction.Players || c.m_faction == Character.Faction.PlayerSpawned || c.IsTamed();
    }

    // Heard within the hearing range; seen within the view range and angle with nothing solid between.
    public bool CanSense(Character other)
    {
        if (!m_character || !other) return false;
        Vector3 eye = m_character.m_eye ? m_character.m_eye.position : m_character.GetCenterPoint();
        Vector3 to = other.GetCenterPoint() - eye;
        float d = to.magnitude;
        if (d <= m_hearRange) return true;
        if (d > m_viewRange || Vector3.Angle(transform.forward, to) > m_viewAngle * 0.5f) return false;
        if (s_sightMask == 0) s_sightMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "viewblock");
        RaycastHit[] hits = Physics.RaycastAll(eye, to, d, s_sightMask, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits)
        {
            Collider c = hit.collider;
            if (c && !c.transform.IsChildOf(transform) && !c.transform.IsChildOf(other.transform)) return false;
        }
        return true;
    }
}

public class MonsterAI : BaseAI
{
    private float m_targetTimer;

    protected override void UpdateAI(float dt)
    {
        base.UpdateAI(dt);
        m_targetTimer -= dt;
        if (m_targetTimer > 0f) return;
        m_targetTimer = 1f;
        if (m_targetCreature && !CanSense(m_targetCreature)) m_targetCreature = null;
        if (!m_targetCreature) m_targetCreature = FindEnemy();
    }

    private Character FindEnemy()
    {
        Character best = null;
        float bestDist = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c.IsDead() || !IsEnemy(m_character, c) || !CanSense(c)) continue;
            float d = Vector3.Distance(transform.position, c.transform.position);
            if (d < bestDist)
            {
                bestDist = d;
                best = c;
            }
        }
        return best;
    }
}
