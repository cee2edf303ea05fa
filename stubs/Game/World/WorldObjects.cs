// Stand-in for the game's world content: TreeBase, TreeLog, Pickable, MineRock, MineRock5 (markers
// found through their colliders), Piece (built things), Door (open/closed state in the
// ZDO "state", the panel swung to match), Fireplace (fuel in the ZDO burning down with the session
// clock, the fire object shown while IsBurning), EffectArea (heat, fire, player base zones) and the
// Hoverable interface.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class TreeBase : MonoBehaviour
{
    public GameObject m_trunk;
}

public class TreeLog : MonoBehaviour
{
}

public class Pickable : MonoBehaviour
{
}

public class MineRock : MonoBehaviour
{
}

public class MineRock5 : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
}

public class Door : MonoBehaviour, Hoverable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    // the panel that swings; its local rotation follows the state
    public GameObject m_doorObject;
    public float m_openAngle = 90f;
    public float m_swingSpeed = 180f;

    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    private void Update()
    {
        if (!m_doorObject || !m_nview || !m_nview.IsValid()) return;
        int state = m_nview.GetZDO().GetInt(ZDOVars.s_state, 0);
        Quaternion target = Quaternion.Euler(0f, state * m_openAngle, 0f);
        m_doorObject.transform.localRotation = Quaternion.RotateTowards(m_doorObject.transform.localRotation, target, m_swingSpeed * Time.deltaTime);
    }

    public bool IsOpen() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0;

    // Opens away from whoever pushes it (userDir points from them to the door).
    public void Open(Vector3 userDir)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        bool forward = Vector3.Dot(transform.forward, userDir) >= 0f;
        m_nview.InvokeRPC("UseDoor", forward);
    }

    // The owner decides: a closed door opens to the pushed side, an open one closes.
    private void RPC_UseDoor(long sender, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        int state = m_nview.GetZDO().GetInt(ZDOVars.s_state, 0);
        m_nview.GetZDO().Set(ZDOVars.s_state, state == 0 ? (forward ? 1 : -1) : 0);
    }

    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + (IsOpen() ? " (open)" : " (closed)");
}

public class Fireplace : MonoBehaviour, Hoverable
{
    public string m_name = "Campfire";
    public float m_startFuel = 10f;
    public float m_maxFuel = 10f;
    // seconds of fire per unit of fuel
    public float m_secPerFuel = 5000f;
    public bool m_infiniteFuel;
    public GameObject m_enabledObject;

    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        }
    }

    private void Update()
    {
        UpdateFireplace();
    }

    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public void SetFuel(float fuel)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBurning()
    {
        if (m_infiniteFuel) return true;
        return GetFuel() > 0f;
    }

    // The owner burns fuel for the time passed on the session clock; everyone shows the fire
    // while it burns.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFireplace()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && ZNet.instance)
        {
            ZDO zdo = m_nview.GetZDO();
            double now = ZNet.instance.GetTimeSeconds();
            long lastMs = zdo.GetLong(ZDOVars.s_lastTime, -1L);
            double passed = lastMs < 0L ? 0.0 : System.Math.Max(0.0, now - lastMs / 1000.0);
            zdo.Set(ZDOVars.s_lastTime, (long)(now * 1000.0));
            if (!m_infiniteFuel && passed > 0.0 && GetFuel() > 0f)
                SetFuel(GetFuel() - (float)(passed / System.Math.Max(0.001f, m_secPerFuel)));
        }
        bool burning = IsBurning();
        if (m_enabledObject && m_enabledObject.activeSelf != burning) m_enabledObject.SetActive(burning);
    }

    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + " (" + Mathf.CeilToInt(GetFuel()) + "/" + (int)m_maxFuel + ")";
}

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 0x10,
        NoMonsters = 0x20,
        WarmCozyArea = 0x40,
        PrivateProperty = 0x80
    }

    public Type m_type = Type.None;
    // used when the area has no collider of its own
    public float m_radius = 3f;

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    private Collider m_collider;

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    private bool Reaches(Vector3 point, float radius)
    {
        if (m_collider)
        {
            Vector3 closest = m_collider.bounds.ClosestPoint(point);
            return (closest - point).sqrMagnitude <= radius * radius;
        }
        return (transform.position - point).sqrMagnitude <= (m_radius + radius) * (m_radius + radius);
    }

    // The first active area of that type within radius of the point, or null.
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f)
    {
        foreach (EffectArea a in s_allAreas)
        {
            if (!a || !a.isActiveAndEnabled || (a.m_type & type) == 0) continue;
            if (a.Reaches(point, radius)) return a;
        }
        return null;
    }
}
