// Stand-in for the game's ZNetView (the link between a scene object and its ZDO: created when the
// object wakes in a live session, RPCs registered per object and dispatched to the instances of
// that ZDO), ZSyncTransform (the owner writes its transform into the ZDO, others follow it) and
// ZNetScene (the prefab table and the live instance of every ZDO).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    private ZDO m_zdo;
    private readonly Dictionary<int, Registered> m_functions = new Dictionary<int, Registered>();

    private sealed class Registered
    {
        public Type[] ArgTypes;
        public Delegate Handler;
    }

    private void Awake()
    {
        // Only a live session gives the object its ZDO; prefabs never wake.
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        m_zdo.Distant = m_distant;
        m_zdo.Type = m_type;
        m_zdo.SetRotation(transform.rotation);
        if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scale, transform.localScale);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        ZDO zdo = m_zdo;
        m_zdo = null;
        ZNetScene.instance?.RemoveInstance(zdo, this);
        // An object that goes away leaves a persistent ZDO behind; a temporary one of ours goes too.
        if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ResetZDO() => m_zdo = null;

    // Removes the object and its ZDO from the session.
    public void Destroy()
    {
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f, typeof(T));

    private void Add(string name, Delegate f, params Type[] types)
    {
        m_functions[name.GetStableHashCode()] = new Registered { ArgTypes = types, Handler = f };
    }

    // Without a target the call goes to the ZDO's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    // Every instance of this ZDO on the target peer (here: this process when the target is this
    // peer or everybody) runs the handler it registered under that name.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        if (targetID != Everybody && targetID != ZNet.GetUID())
        {
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.m_sentToRemote++;
            return;
        }
        ZDO zdo = m_zdo;
        List<ZNetView> views = ZNetScene.instance ? ZNetScene.instance.FindInstances(zdo) : new List<ZNetView> { this };
        foreach (ZNetView view in views)
            if (view) view.HandleRPC(ZNet.GetUID(), method, parameters ?? Array.Empty<object>());
    }

    internal void HandleRPC(long sender, string method, object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Registered r)) return;
        object[] args = RpcArgs.Build(sender, r.ArgTypes, parameters, method);
        if (args != null) RpcArgs.Call(r.Handler, args, method);
    }
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void LateUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            if (m_syncPosition) zdo.SetPosition(transform.position);
            if (m_syncRotation) zdo.SetRotation(transform.rotation);
            if (m_syncScale) zdo.Set(ZDOVars.s_scale, transform.localScale);
        }
        else
        {
            if (m_syncPosition) transform.position = zdo.GetPosition();
            if (m_syncRotation) transform.rotation = zdo.GetRotation();
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public static ZNetScene instance => s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private readonly Dictionary<ZDO, List<ZNetView>> m_instances = new Dictionary<ZDO, List<ZNetView>>();

    private void Awake()
    {
        s_instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs)
            if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        if (!m_instances.TryGetValue(zdo, out var list)) m_instances[zdo] = list = new List<ZNetView>();
        if (!list.Contains(view)) list.Add(view);
    }

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (!m_instances.TryGetValue(zdo, out var list)) return;
        list.Remove(view);
        if (list.Count == 0) m_instances.Remove(zdo);
    }

    internal List<ZNetView> FindInstances(ZDO zdo)
    {
        return m_instances.TryGetValue(zdo, out var list) ? new List<ZNetView>(list) : new List<ZNetView>();
    }

    public GameObject FindInstance(ZDO zdo)
    {
        if (zdo == null || !m_instances.TryGetValue(zdo, out var list)) return null;
        foreach (ZNetView v in list) if (v) return v.gameObject;
        return null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null ? FindInstance(zdo) : null;
    }

    // Removes the object's ZDO from the session (when this peer owns it) and destroys the object.
    public void Destroy(GameObject go)
    {
        if (!go) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            RemoveInstance(zdo, view);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    // A ZDO removed from the session takes its instances with it.
    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out var list)) return;
        m_instances.Remove(zdo);
        foreach (ZNetView v in list)
        {
            if (!v) continue;
            v.ResetZDO();
            UnityEngine.Object.Destroy(v.gameObject);
        }
    }
}
