using Jotunn.Managers;
using UnityEngine;

namespace Hufsa;

/// <summary>
/// "Dread" is the counter behind the hunt: every sighting adds one.
/// The count lives per character in the player's custom data and is reported to the server.
/// Decay: every DreadDecayDays (config) in-game days the count drops by one.
/// The reset RPC clears the count after a hunt.
/// </summary>
internal class HufsaDread : MonoBehaviour
{
    internal static HufsaDread Instance;

    public const string RpcDread = "Hufsa_Dread";
    public const string RpcDreadReset = "Hufsa_DreadReset";
    private const string CountKey = "hufsa_dread";
    private const string DayKey = "hufsa_dread_day";

    public int Count { get; private set; }

    private Player loadedFor;
    private int lastDay;
    private void Awake() => Instance = this;

    internal static void RegisterRpcs()
    {
        ZRoutedRpc.instance.Register(RpcDreadReset, new System.Action<long>(_ => Instance?.ResetAfterHunt()));
    }

    // ---- per-frame: decay, and tell the server about our count ----

    private int lastReported = -1;
    private float reportTimer;

    private void Update()
    {
        var p = Player.m_localPlayer;
        if (!p) { loadedFor = null; return; }
        if (p != loadedFor) Load(p);
        Decay();
        reportTimer -= Time.deltaTime;
        if (Count != lastReported || reportTimer <= 0f) Report();
    }

    private void Load(Player p)
    {
        loadedFor = p;
        // Carry over saves from before the rename (once, then the old keys are gone).
        foreach (var key in new[] { CountKey, DayKey })
        {
            var old = key.Replace("hufsa", "groke");
            if (!p.m_customData.ContainsKey(key) && p.m_customData.TryGetValue(old, out var carry))
                p.m_customData[key] = carry;
            p.m_customData.Remove(old);
        }

        Count = p.m_customData.TryGetValue(CountKey, out var s) && int.TryParse(s, out var n) ? n : 0;
        lastDay = p.m_customData.TryGetValue(DayKey, out var d) && int.TryParse(d, out var dn) ? dn : Today();
        lastReported = -1;
    }

    private void Save()
    {
        if (!loadedFor) return;
        loadedFor.m_customData[CountKey] = Count.ToString();
        loadedFor.m_customData[DayKey] = lastDay.ToString();
    }

    private static int Today() => EnvMan.instance ? EnvMan.instance.GetDay() : 0;

    private void Decay()
    {
        if (Count <= 0 || !EnvMan.instance) return;
        int every = Mathf.Max(1, HufsaConfig.DreadDecayDays.Value);
        if (Today() - lastDay < every) return;
        Count--;
        lastDay = Today();
        Save();
    }

    // ---- actions ----

    public void AddSighting()
    {
        Count++;
        lastDay = Today();
        Save();
        HufsaPlugin.Log.LogInfo($"Hufsa sighted ({Count}/{HufsaConfig.SightingsForHunt.Value})");
        ShowMessage();
    }

    public void SetCount(int n)
    {
        Count = Mathf.Max(0, n);
        lastDay = Today();
        Save();
    }

    public void ResetAfterHunt()
    {
        Count = 0;
        lastDay = Today();
        Save();
    }

    private void Report()
    {
        if (ZRoutedRpc.instance == null) return; // not on a server yet
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcDread, Count);
        lastReported = Count;
        reportTimer = 60f;
    }

    private void ShowMessage()
    {
        if (!HufsaConfig.DreadMessages.Value || !MessageHud.instance) return;
        int top = Mathf.Max(1, HufsaConfig.SightingsForHunt.Value);
        string msg =
            Count >= top ? "It knows where you are." :
            Count == top - 1 ? "It is getting closer." :
            Count == 1 ? "You feel watched." :
            "Something is watching you.";
        MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
            "<color=#B9A6D9>" + msg + "</color>");
    }
}
