// Stand-in for the game's networked data objects: ZDOID (peer id + counter), ZDO (an object's
// shared state: prefab, position, rotation, owner and typed values keyed by hashed names),
// ZDOMan (every ZDO of the session, by id and searchable by prefab), ZDOVars (common key hashes).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the session's networked object records in memory: ZDOMan's constructor makes itself the
/// static instance, and CreateNewZDO gives each new ZDO an id made of the session id and a counter
/// starting at 1, makes the session its owner and registers it by id. A ZDO keeps its values in one
/// dictionary per type, created on first write; the string-keyed overloads hash the name with
/// GetStableHashCode, so both forms reach the same entry, and bools live in the int map as 0 or 1.
/// Each typed value write, but not a change of position, rotation, prefab or owner, raises
/// DataRevision, and DestroyZDO unregisters a record, marks it invalid and tells ZNetScene.
/// GetAllZDOsWithPrefabIterative regroups all ZDOs by 64 m sector on every call; for example, a ZDO
/// at (70, 0, -10) falls in sector (1, -1).
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public bool IsNone() => m_userID == 0L && m_id == 0u;
    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => m_userID.GetHashCode() ^ ((int)m_id * 486187739);
    public override string ToString() => m_userID + ":" + m_id;
}

public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid;

    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    internal bool m_valid = true;

    private Dictionary<int, float> m_floats;
    private Dictionary<int, int> m_ints;
    private Dictionary<int, long> m_longs;
    private Dictionary<int, string> m_strings;
    private Dictionary<int, Vector3> m_vec3;

    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    public uint DataRevision { get; private set; }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool IsValid() => m_valid;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner != 0L && m_owner == ZNet.GetUID();

    public void SetOwnerInternal(long uid) => m_owner = uid;

    private void Changed() => DataRevision++;

    private static T Read<T>(Dictionary<int, T> map, int hash, T defaultValue)
    {
        return map != null && map.TryGetValue(hash, out T v) ? v : defaultValue;
    }

    private void Write<T>(ref Dictionary<int, T> map, int hash, T value)
    {
        if (map == null) map = new Dictionary<int, T>();
        map[hash] = value;
        Changed();
    }

    // floats
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Read(m_floats, hash, defaultValue);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Write(ref m_floats, hash, value);

    // ints (bools are stored as ints)
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Read(m_ints, hash, defaultValue);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Write(ref m_ints, hash, value);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Read(m_ints, hash, defaultValue ? 1 : 0) != 0;
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => Write(ref m_ints, hash, value ? 1 : 0);

    // longs
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Read(m_longs, hash, defaultValue);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Write(ref m_longs, hash, value);

    // strings
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Read(m_strings, hash, defaultValue);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Write(ref m_strings, hash, value);

    // vectors
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Read(m_vec3, hash, defaultValue);
    public void Set(int hash, Vector3 value) => Write(ref m_vec3, hash, value);

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab + " at " + m_position;
}

public class ZDOMan
{
    private static ZDOMan s_instance;
    public static ZDOMan instance => s_instance;

    // zones searched one per call by GetAllZDOsWithPrefabIterative, as the game's sectors
    public const float SectorSize = 64f;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1u;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        s_instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(m_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(id, position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwnerInternal(m_sessionID);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    // Removes the ZDO from the session; an instance still showing it is destroyed too.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.m_valid = false;
        ZNetScene.instance?.OnZDODestroyed(zdo);
    }

    private static long SectorKey(Vector3 p)
    {
        long x = Mathf.FloorToInt(p.x / SectorSize), z = Mathf.FloorToInt(p.z / SectorSize);
        return (x << 32) ^ (uint)z;
    }

    // Searches one sector per call, in a fixed order over the sectors that hold objects; adds the
    // ZDOs of that prefab found there and returns true once every sector has been searched.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        var sectors = new SortedDictionary<long, List<ZDO>>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            long key = SectorKey(zdo.GetPosition());
            if (!sectors.TryGetValue(key, out var list)) sectors[key] = list = new List<ZDO>();
            list.Add(zdo);
        }
        if (index < 0) index = 0;
        if (index >= sectors.Count) return true;
        int i = 0;
        foreach (var kv in sectors)
        {
            if (i++ != index) continue;
            foreach (ZDO zdo in kv.Value)
                if (zdo.GetPrefab() == hash) zdos.Add(zdo);
            break;
        }
        index++;
        return index >= sectors.Count;
    }
}

// Hashes of the common ZDO keys. Partial, so other stand-in folders may add the keys they use.
public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_stamina = "stamina".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_scale = "scale".GetStableHashCode();

    // looks (written by the player's equipment, read by anything dressing a copy of them)
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_skinColor = "SkinColor".GetStableHashCode();
    public static readonly int s_hairColor = "HairColor".GetStableHashCode();
    public static readonly int s_noHair = "NoHair".GetStableHashCode();
    public static readonly int s_noBeard = "NoBeard".GetStableHashCode();
    public static readonly int s_hairItem = "HairItem".GetStableHashCode();
    public static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_shoulderItemVariant = "ShoulderItemVariant".GetStableHashCode();
    public static readonly int s_shoulderItemQuality = "ShoulderItemQuality".GetStableHashCode();
    public static readonly int s_utilityItem = "UtilityItem".GetStableHashCode();
    public static readonly int s_trinketItem = "TrinketItem".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_rightItemQuality = "RightItemQuality".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    public static readonly int s_leftItemVariant = "LeftItemVariant".GetStableHashCode();
    public static readonly int s_leftItemQuality = "LeftItemQuality".GetStableHashCode();
    public static readonly int s_rightBackItem = "RightBackItem".GetStableHashCode();
    public static readonly int s_rightBackItemQuality = "RightBackItemQuality".GetStableHashCode();
    public static readonly int s_leftBackItem = "LeftBackItem".GetStableHashCode();
    public static readonly int s_leftBackItemVariant = "LeftBackItemVariant".GetStableHashCode();
    public static readonly int s_leftBackItemQuality = "LeftBackItemQuality".GetStableHashCode();
}
