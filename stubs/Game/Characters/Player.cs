// Stand-in for the game's Humanoid (a character that carries items: default and random gear given
// once when it first appears) and Player (the players of the session: the local one, id and name in
// the ZDO, stamina used and regenerated after a delay through the status effects, drained while
// running, per-character custom data, death with a tombstone, the bed flag in the ZDO, shelter from
// the cover around them, who targets them).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    private static readonly int s_addedDefaultItemsKey = "addedDefaultItems".GetStableHashCode();

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];

    [NonSerialized] protected readonly List<GameObject> m_items = new List<GameObject>();
    // nothing in this world makes a humanoid attack
    private bool m_inAttack;

    protected virtual void Start()
    {
        if (IsPlayer() || !IsOwner()) return;
        bool valid = m_nview && m_nview.IsValid();
        if (valid && m_nview.GetZDO().GetBool(s_addedDefaultItemsKey, false)) return;
        GiveDefaultItems();
        if (valid) m_nview.GetZDO().Set(s_addedDefaultItemsKey, true);
    }

    /// <summary>
    /// Gear only goes into the m_items list in this stub, and nothing is equipped; the game puts
    /// each given item into the humanoid's inventory and equips it.
    /// </summary>
    public void GiveDefaultItems()
    {
        foreach (GameObject item in m_defaultItems) if (item) m_items.Add(item);
        PickOne(m_randomWeapon);
        PickOne(m_randomArmor);
        PickOne(m_randomShield);
        if (m_randomSets.Length > 0)
        {
            ItemSet set = m_randomSets[Random.Range(0, m_randomSets.Length)];
            if (set != null) foreach (GameObject item in set.m_items) if (item) m_items.Add(item);
        }
        foreach (RandomItem r in m_randomItems)
        {
            if (r != null && r.m_prefab && Random.value <= r.m_chance) m_items.Add(r.m_prefab);
        }
    }

    private void PickOne(GameObject[] choices)
    {
        if (choices.Length == 0) return;
        GameObject item = choices[Random.Range(0, choices.Length)];
        if (item) m_items.Add(item);
    }

    public bool InAttack() => m_inAttack;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    private static readonly int s_inBedKey = "inBed".GetStableHashCode();

    public float m_maxStamina = 100f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenDelay = 1f;
    public float m_runStaminaDrain = 10f;
    public GameObject m_tombstone;

    // the character's own saved values, kept with the character between sessions
    [NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private long m_playerID;
    private string m_playerName = "";
    private float m_stamina = -1f;
    private float m_staminaRegenTimer;
    // teleporting, the intro, building and riding a ship: states this one-player world never enters
    private bool m_teleporting;
    private bool m_intro;
    private bool m_placeMode;
    private bool m_attachedToShip;
    private float m_coverTime = float.MinValue;
    private float m_coverPercentage;
    private bool m_underRoof;

    private static int s_coverMask;
    private static Vector3[] s_coverRays;
    private static readonly RaycastHit[] s_coverHits = new RaycastHit[16];

    public Player()
    {
        m_faction = Faction.Players;
        m_name = "Human";
    }

    protected override void Awake()
    {
        base.Awake();
        if (m_stamina < 0f) m_stamina = m_maxStamina;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;

    public override bool IsDead() => m_dead || (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_dead, false));

    public void SetLocalPlayer() => m_localPlayer = this;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, m_playerName);
    }

    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;

    public string GetPlayerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, m_playerName) : m_playerName;

    public override string GetHoverName() => GetPlayerName();

    // ---- frame ----

    protected override void Update()
    {
        base.Update();
        if (IsDead() || !IsOwner()) return;
        float dt = Time.deltaTime;
        // Regeneration here is a flat rate once the delay has run out; the game also raises the
        // rate as stamina gets low and holds it back while attacking, dodging or swimming.
        if (m_staminaRegenTimer > 0f)
        {
            m_staminaRegenTimer -= dt;
        }
        else if (m_stamina < m_maxStamina)
        {
            float regen = m_staminaRegen;
            m_seman.ModifyStaminaRegen(ref regen);
            SetStamina(m_stamina + regen * dt);
        }
    }

    // ---- stamina ----

    public float GetStamina() => m_stamina;

    public void UseStamina(float v)
    {
        if (v <= 0f) return;
        SetStamina(m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    private void SetStamina(float v)
    {
        m_stamina = Mathf.Clamp(v, 0f, m_maxStamina);
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_stamina, m_stamina);
    }

    protected override bool CanRun() => m_stamina > 0f;

    protected override void OnRunning(float dt, Vector3 dir)
    {
        float drain = m_runStaminaDrain;
        m_seman.ModifyRunStaminaDrain(m_runStaminaDrain, ref drain, dir);
        UseStamina(drain * dt);
    }

    // ---- death ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        // This stub makes a tombstone on every death and puts nothing in it; the game makes one
        // only when the player carries items, moves the inventory into it, and also lowers the
        // player's skills on death.
        CreateTombStone();
        base.OnDeath();
        // the body is the ragdoll's now
        Transform visual = transform.Find("Visual");
        if (visual) visual.gameObject.SetActive(false);
    }

    public TombStone CreateTombStone()
    {
        GameObject prefab = m_tombstone ? m_tombstone : ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
        if (!prefab) return null;
        GameObject go = Object.Instantiate(prefab, GetCenterPoint(), transform.rotation);
        TombStone stone = go.GetComponent<TombStone>();
        if (stone) stone.Setup(GetPlayerName(), GetPlayerID());
        return stone;
    }

    // ---- where the player is ----

    public bool IsTeleporting() => m_teleporting;

    public bool InIntro() => m_intro;

    public bool InPlaceMode() => m_placeMode;

    public bool IsAttachedToShip() => m_attachedToShip;

    public bool InBed() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_inBedKey, false);

    // Dungeons and other interiors are built far above the world.
    public bool InInterior() => transform.position.y > 3000f;

    // The ship whose deck is under the player's feet, if any.
    public Ship GetStandingOnShip()
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");
        int n = Physics.RaycastNonAlloc(transform.position + Vector3.up * 0.5f, Vector3.down, s_coverHits, 1.5f, mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Collider c = s_coverHits[i].collider;
            if (!c || c.transform.IsChildOf(transform)) continue;
            return c.GetComponentInParent<Ship>();
        }
        return null;
    }

    // Sheltered: most rays from the body hit something solid within 30 m, one of them straight up.
    public bool InShelter()
    {
        UpdateCover();
        return m_coverPercentage >= 0.8f && m_underRoof;
    }

    private void UpdateCover()
    {
        if (Time.time - m_coverTime < 0.25f && Time.time >= m_coverTime) return;
        m_coverTime = Time.time;
        if (s_coverRays == null)
        {
            var rays = new List<Vector3> { Vector3.up };
            foreach (float elevation in new[] { 0f, 25f, 50f, 70f })
            {
                for (int a = 0; a < 8; a++)
                {
                    rays.Add(Quaternion.Euler(-elevation, a * 45f, 0f) * Vector3.forward);
                }
            }
            s_coverRays = rays.ToArray();
        }
        if (s_coverMask == 0) s_coverMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        Vector3 from = GetCenterPoint();
        int covered = 0;
        m_underRoof = false;
        for (int i = 0; i < s_coverRays.Length; i++)
        {
            int n = Physics.RaycastNonAlloc(from, s_coverRays[i], s_coverHits, 30f, s_coverMask, QueryTriggerInteraction.Ignore);
            bool hit = false;
            for (int k = 0; k < n && !hit; k++)
            {
                Collider c = s_coverHits[k].collider;
                hit = c && !c.transform.IsChildOf(transform) && !c.GetComponentInParent<Character>();
            }
            if (!hit) continue;
            covered++;
            if (i == 0) m_underRoof = true;
        }
        m_coverPercentage = covered / (float)s_coverRays.Length;
    }

    // Whether any creature's AI has this player as its target.
    public bool IsTargeted()
    {
        foreach (BaseAI ai in BaseAI.GetAllInstances())
        {
            if (ai && ai.isActiveAndEnabled && ai.GetTargetCreature() == this) return true;
        }
        return false;
    }
}
