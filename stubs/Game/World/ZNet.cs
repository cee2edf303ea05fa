// Stand-in for the game's network session: ZNet (a listen server hosting the local player, with
// the session clock and no remote peers), ZNetPeer (a remote peer as the server sees it) and
// ZRoutedRpc (named calls routed to a peer or to everybody; calls for this peer or for everybody
// run here at once, calls for a remote peer have nobody to run them and are counted as sent).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_publicRefPos = true;
    public string m_playerName = "";
    public bool m_server;
    public bool m_ready = true;

    public bool IsReady() => m_ready;
    public Vector3 GetRefPos() => m_refPos;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public long m_uid;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    private static ZNet s_instance;
    public static ZNet instance => s_instance;

    private static long s_uid;

    public bool m_isServer = true;
    public bool m_dedicated;
    // the session clock in seconds; EnvMan reads the time of day from it (day 1, morning)
    public double m_netTime = 2340.0;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    private ZDOID m_characterID = ZDOID.None;
    private Vector3 m_referencePosition;
    private string m_localPlayerName = "";

    public static long GetUID()
    {
        if (s_uid == 0L)
            s_uid = new System.Random().NextInt64(1L, long.MaxValue);
        return s_uid;
    }

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        Player local = Player.m_localPlayer;
        if (local) m_referencePosition = local.transform.position;
        UpdatePlayerList();
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;

    public List<ZNetPeer> GetPeers() => m_peers;

    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = Math.Max(0.0, time);

    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;

    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
        UpdatePlayerList();
    }

    public void SetLocalPlayerName(string name)
    {
        m_localPlayerName = name ?? "";
        UpdatePlayerList();
    }

    // The host's own player is in the list (it is not a peer), then every ready remote peer.
    private void UpdatePlayerList()
    {
        m_players.Clear();
        if (!m_dedicated && !m_characterID.IsNone())
        {
            m_players.Add(new PlayerInfo
            {
                m_name = m_localPlayerName,
                m_host = "local",
                m_characterID = m_characterID,
                m_uid = GetUID(),
                m_publicPosition = true,
                m_position = m_referencePosition
            });
        }
        foreach (ZNetPeer p in m_peers)
        {
            if (!p.IsReady()) continue;
            m_players.Add(new PlayerInfo
            {
                m_name = p.m_playerName,
                m_host = "peer",
                m_characterID = p.m_characterID,
                m_uid = p.m_uid,
                m_publicPosition = p.m_publicRefPos,
                m_position = p.m_publicRefPos ? p.m_refPos : Vector3.zero
            });
        }
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance { get; private set; }

    private readonly bool m_server;
    private readonly long m_id;
    private readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    // calls addressed to remote peers, which have no process here to run them
    public int m_sentToRemote;

    private sealed class RoutedMethod
    {
        public string Name;
        public Type[] ArgTypes;
        public Delegate Handler;
    }

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        m_id = ZNet.GetUID();
        instance = this;
    }

    public long GetServerPeerID()
    {
        if (m_server) return m_id;
        ZNet net = ZNet.instance;
        if (net)
            foreach (ZNetPeer p in net.GetPeers())
                if (p.m_server) return p.m_uid;
        return 0L;
    }

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f, typeof(T));

    private void Add(string name, Delegate handler, params Type[] argTypes)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod { Name = name, ArgTypes = argTypes, Handler = handler };
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        parameters = parameters ?? Array.Empty<object>();
        if (targetPeerID == Everybody || targetPeerID != m_id)
        {
            ZNet net = ZNet.instance;
            if (net)
                foreach (ZNetPeer p in net.GetPeers())
                    if (targetPeerID == Everybody || p.m_uid == targetPeerID) m_sentToRemote++;
        }
        if (targetPeerID == Everybody || targetPeerID == m_id)
            HandleRoutedRPC(m_id, methodName, parameters);
    }

    // Runs a call that arrived from a peer (the local one, or one the host plays).
    public void HandleRoutedRPC(long sender, string methodName, object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out RoutedMethod m)) return;
        object[] args = RpcArgs.Build(sender, m.ArgTypes, parameters, methodName);
        if (args == null) return;
        RpcArgs.Call(m.Handler, args, methodName);
    }
}

// Packs RPC arguments the way the wire would: each value converted to the type the handler
// declares (a mismatch that cannot convert drops the call, as an unreadable package would).
internal static class RpcArgs
{
    internal static object[] Build(long sender, Type[] types, object[] parameters, string method)
    {
        if (parameters.Length < types.Length)
        {
            System.Console.WriteLine("[RPC] " + method + ": " + parameters.Length + " argument(s), " + types.Length + " expected");
            return null;
        }
        object[] args = new object[types.Length + 1];
        args[0] = sender;
        for (int i = 0; i < types.Length; i++)
        {
            object v = parameters[i];
            Type t = types[i];
            if (v == null || t.IsInstanceOfType(v))
            {
                args[i + 1] = v;
                continue;
            }
            try
            {
                args[i + 1] = Convert.ChangeType(v, t, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                System.Console.WriteLine("[RPC] " + method + ": cannot read " + v.GetType().Name + " as " + t.Name);
                return null;
            }
        }
        return args;
    }

    internal static void Call(Delegate handler, object[] args, string method)
    {
        try
        {
            handler.DynamicInvoke(args);
        }
        catch (System.Reflection.TargetInvocationException e)
        {
            System.Console.WriteLine("[RPC] " + method + " failed: " + e.InnerException);
        }
    }
}
