/*
 * Debug tooling for the Watcher. Test mode shows a live sight readout and keeps minimap pins in
 * step with every live Hufsa. A spot preview rings the player with ghost copies of the Watcher
 * visual wherever the spawner's own spot test accepts a place. A forced spawn puts one ahead of
 * the camera. Update prunes the ghosts and syncs the pins every frame, while OnGUI draws the
 * readout only in test mode. State() reads the shared HufsaDread instance, so the toggle message
 * and the readout show the same night-hunt figures.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hufsa;

/// <summary>
/// Testing helpers: draws a preview of where Watcher spots with the current settings are, as a ring of ghost
/// silhouettes around you up to the range you want (walk toward them to test an exact spot),
/// pins the active Hufsa on the minimap while test mode is on, and force-spawns one a
/// distance ahead of your camera for a given time.
/// </summary>
internal class HufsaDebug : MonoBehaviour
{
    /// <summary>
    /// False whenever no HufsaDebug exists yet, so static callers such as OnNoticed need no null
    /// check of their own.
    /// </summary>
    public static bool TestMode => Instance && Instance.testMode;
    /// <summary>
    /// Used twice: as the step between ring radii and as the target arc length between neighbouring
    /// spots on one ring.
    /// </summary>
    private const float SpotSpacing = 8f; // metres between preview rings
    /// <summary>
    /// Hard cap on ghosts, checked in both loops of ToggleSpots, so a wide distance band stops
    /// adding rings once it is reached.
    /// </summary>
    private const int MaxPreviews = 400;

    internal static HufsaDebug Instance;
    private readonly List<GameObject> previews = new List<GameObject>();
    /// <summary>
    /// One minimap pin per live Hufsa, kept so the pin can be found and removed again when the
    /// entity moves, vanishes or test mode ends.
    /// </summary>
    private readonly Dictionary<HufsaEntity, Minimap.PinData> pins = new Dictionary<HufsaEntity, Minimap.PinData>();
    /// <summary>
    /// Scratch list reused every frame: stale keys are gathered here first because the dictionary
    /// cannot be changed while it is being enumerated.
    /// </summary>
    private readonly List<HufsaEntity> pinGone = new List<HufsaEntity>();
    private bool testMode;
    private float previewTimer;

    private void Awake() => Instance = this;

    /// <summary>Test mode: the on-screen readout and the minimap pins.</summary>
    public void ToggleTestMode()
    {
        testMode = !testMode;
        Say(testMode ? "Test mode ON: readout only. " + State() : "Test mode OFF.");
    }

    /// <summary>Called when a watched Hufsa notices you: reports its stare limit.</summary>
    public static void OnNoticed(HufsaEntity e)
    {
        if (TestMode) Instance.Say($"NOTICED{(e.HarmlessLesson ? " (the first: harmless)" : "")}. Its limit: {e.StareLimit:0.0} s");
    }

    /// <summary>
    /// Picks the Hufsa the readout describes: the current stare target unless it is vanishing,
    /// otherwise the nearest Watcher that is neither hunting nor vanishing, by squared distance.
    /// Returns null when none qualifies or there is no local player.
    /// </summary>
    private static HufsaEntity Watched()
    {
        HufsaEntity fromStare = HufsaStare.Instance ? HufsaStare.Instance.Target : null;
        if (fromStare && !fromStare.Vanishing) return fromStare;
        Player p = Player.m_localPlayer;
        HufsaEntity nearest = null; float best = float.MaxValue;
        foreach (var e in HufsaEntity.Instances)
        {
            if (e.IsHunter || e.Vanishing || !p) continue;
            float d = (e.transform.position - p.transform.position).sqrMagnitude;
            if (d < best) { best = d; nearest = e; }
        }
        return nearest;
    }

    public void ToggleSpots()
    {
        // Running the command again while ghosts exist only clears them, so it works as an on/off
        // toggle.
        if (previews.Count > 0) { ClearPreviews(); Say("Spot previews cleared."); return; }
        Player p = Player.m_localPlayer;
        var cam = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Hufsa_Watcher") : null;
        Transform visual = prefab ? prefab.transform.Find("HufsaVisual") : null;
        // Needs the player, a camera and the prefab's HufsaVisual child; if any is missing it does
        // nothing and says nothing.
        if (!p || !cam || !visual) return;
        Vector3 center = p.transform.position, eye = cam.transform.position;
        // Low visibility uses the fixed Mistlands band; elsewhere the band blends from the
        // ordinary to the open-ground distances by openness, so minimums of 40 and 80 at openness
        // 0.5 give an inner radius of 60 m.
        bool lowVisibility = HufsaEntity.LowVisibility(center);
        float openness = lowVisibility ? 0f : HufsaEntity.Openness(center);
        float minDist = lowVisibility ? HufsaConfig.LowVisibilityMinDistance.Value
            : Mathf.Lerp(HufsaConfig.WatcherMinDistance.Value, HufsaConfig.OpenSpawnMinDistance.Value, openness);
        float maxDist = lowVisibility ? HufsaConfig.LowVisibilityMaxDistance.Value
            : Mathf.Lerp(HufsaConfig.WatcherMaxDistance.Value, HufsaConfig.OpenSpawnMaxDistance.Value, openness);
        int tested = 0;
        // Rings step outward by SpotSpacing; the 0.01 slack keeps the outermost ring when repeated
        // float addition lands a hair past maxDist.
        for (float d = minDist; d <= maxDist + 0.01f && previews.Count < MaxPreviews; d += SpotSpacing)
        {
            // Enough points to keep about SpotSpacing between them, never fewer than eight: at 60
            // m, 2π·60/8 ≈ 47.1, rounded up to 48 points.
            int points = Mathf.Max(8, Mathf.CeilToInt(Mathf.PI * 2f * d / SpotSpacing));
            for (int i = 0; i < points && previews.Count < MaxPreviews; i++)
            {
                // Counted before any check, so the message reports every candidate tried, rejected
                // ones included.
                tested++;
                Vector3 candidate = center + Quaternion.Euler(0f, i * 360f / points, 0f) * Vector3.forward * d;
                // Spots without ground, or less than 0.3 m above sea level, are dropped before the
                // costlier tests.
                if (!ZoneSystem.instance.GetGroundHeight(candidate, out float height) || height < ZoneSystem.instance.m_waterLevel + 0.3f) continue;
                candidate.y = height;
                if (HufsaEntity.BiomeAt(candidate) == Heightmap.Biome.AshLands || EffectArea.IsPointInsideArea(candidate, EffectArea.Type.PlayerBase, 5f)) continue;
                // The final judgement is the spawner's own spot test, seen from the camera
                // position.
                if (!HufsaSpawner.IsGoodWatcherSpot(candidate, eye, out _)) continue;
                previews.Add(MakePreview(visual.gameObject, candidate, center));
            }
        }
        Say($"{previews.Count} possible Watcher spots {minDist:0}-{maxDist:0} m around you ({tested} checked). " +
            "Walk toward them; run the command again to clear.");
    }

    /// <summary>
    /// Clones only the visual, turned on the horizontal plane to face the player; when the spot is
    /// almost directly under lookAt there is no facing and identity is used. Particle and
    /// silhouette-glow children are removed so only the bare figure remains.
    /// </summary>
    private static GameObject MakePreview(GameObject visual, Vector3 at, Vector3 lookAt)
    {
        Vector3 flat = lookAt - at;
        flat.y = 0f;
        var go = Instantiate(visual, at, flat.sqrMagnitude > 0.01f ? Quaternion.LookRotation(flat) : Quaternion.identity);
        go.name = "HufsaSpotPreview";
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) Destroy(ps.gameObject);
        foreach (var glow in go.GetComponentsInChildren<SilhouetteGlow>(true)) Destroy(glow.gameObject);
        return go;
    }

    /// <summary>
    /// Removes ghosts you have walked close enough to, as the Watcher there would vanish, so you
    /// can see which spots hold up on approach.
    /// </summary>
    private void UpdatePreviews()
    {
        if (previews.Count == 0) return;
        previewTimer -= Time.deltaTime;
        // Runs at most every 0.15 s rather than every frame.
        if (previewTimer > 0f) return;
        previewTimer = 0.15f;
        Player p = Player.m_localPlayer;
        if (!p) { ClearPreviews(); return; }
        // The eye is taken as 1.6 m above the player's feet, not the camera position.
        Vector3 eye = p.transform.position + Vector3.up * 1.6f;
        float vanish = HufsaConfig.WatcherVanishDistance.Value;
        // Walks backwards so RemoveAt does not shift entries still to be checked; ghosts already
        // destroyed elsewhere are dropped too.
        for (int i = previews.Count - 1; i >= 0; i--)
        {
            GameObject ghost = previews[i];
            if (!ghost) { previews.RemoveAt(i); continue; }
            float d = Vector3.Distance(ghost.transform.position, p.transform.position);
            // A ghost goes only when both limits agree: within the configured vanish distance plus
            // 1 m, and closer than that spot's own vanish distance from this eye point.
            if (d <= vanish + 1f && d < HufsaEntity.WatcherVanishDistance(ghost.transform.position, eye))
            {
                Destroy(ghost);
                previews.RemoveAt(i);
            }
        }
    }

    private void ClearPreviews()
    {
        foreach (var ghost in previews) if (ghost) Destroy(ghost);
        previews.Clear();
    }

    private void Update()
    {
        UpdatePreviews();
        UpdatePins();
    }

    /// <summary>The big state readout for test mode: what the Watcher sees and how close it is to a decision.</summary>
    private GUIStyle readoutStyle;
    private void OnGUI()
    {
        if (!testMode) return;
        // Built once on the first draw and reused after.
        readoutStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.UpperCenter, richText = true };
        HufsaEntity e = Watched();
        if (!e)
        {
            // With no Watcher to describe, only the stare meter (if a stare tracker exists) and
            // the night state are shown.
            string noWatcher = HufsaStare.Instance ? $"stare {HufsaStare.Instance.Meter:0.0} s  (no Watcher out)" : "(no Watcher out)";
            GUI.Label(new Rect(0f, 8f, Screen.width, 30f), "<color=#9FD4FF>" + noWatcher + "</color>", readoutStyle);
            GUI.Label(new Rect(0f, 32f, Screen.width, 30f), "<color=#9FD4FF>" + State() + "</color>", readoutStyle);
            return;
        }
        float need = HufsaConfig.SightMinVisible.Value;
        // Ranges above 10000 m are shown as a dash.
        string range = e.SightRangeNow > 10000f ? "-" : $"{e.SightRangeNow:0} m";
        var s = HufsaStare.Instance;
        // Each sight figure turns green once it meets its threshold; angle is shown as the stare
        // cone minus the current angle, so it is green exactly when the Watcher is inside the
        // cone.
        string watch =
            "<color=#9FD4FF>[Hufsa sight · " + (HufsaSight.UsesGpu ? "probe" : "rays") + "]</color>  " +
            $"body {Mark(e.SightVisible, need)}  face {Mark(e.SightFace, need)}  size {Mark(e.SightScreenHeight, HufsaConfig.SightMinScreenHeight.Value, "0.000")}  " +
            $"range {range}  angle {Mark(HufsaConfig.StareCone.Value - e.SightAngle, 0f, "0.0")}  " +
            $"rate {e.LookRate:0.00}";
        string decide = s
            ? $"stare {s.Meter:0.0}/{e.StareLimit:0.0} s  " + (s.Busy ? "<color=#FF8080>busy</color>" : "free") + "  " + (e.Noticed ? "<color=#7CFF7C>noticed</color>" : "not noticed") + (e.HarmlessLesson ? " (first: harmless)" : "")
            : "";
        // Four rows, 24 px apart, centred across the screen width.
        GUI.Label(new Rect(0f, 8f, Screen.width, 30f), watch, readoutStyle);
        GUI.Label(new Rect(0f, 32f, Screen.width, 30f), "<color=#9FD4FF>" + decide + "</color>", readoutStyle);
        GUI.Label(new Rect(0f, 56f, Screen.width, 30f), "<color=#9FD4FF>" + State() + "</color>", readoutStyle);
        GUI.Label(new Rect(0f, 80f, Screen.width, 30f), "<color=#9FD4FF>" + HufsaSight.Stats + "</color>", readoutStyle);
    }
    /// <summary>
    /// Green at or above need, red below; the default format prints a fraction as a percentage, so
    /// 0.42 reads 42%.
    /// </summary>
    private static string Mark(float value, float need, string format = "0%") => $"<color={(value >= need ? "#7CFF7C" : "#FF8080")}>{value.ToString(format)}</color>";

    /// <summary>Everything that decides whether and when the night hunt happens right now.</summary>
    internal static string State()
    {
        HufsaDread d = HufsaDread.Instance;
        if (!d) return "";
        // Only the first matching reason is shown: locked, then resting, then tonight's chance,
        // with a countdown clamped at zero when a hunt is scheduled.
        string why = !d.NightHuntsUnlocked ? "night hunts locked (no hunt yet)"
            : d.RestNights > 0 ? $"resting {d.RestNights} more night(s)"
            : $"tonight {d.TonightChance:P0}{(d.NoticedTonight ? " (noticed one)" : "")}, {d.QuietNights} quiet night(s)"
              + (d.HuntAt > 0f ? $", coming in {Mathf.Max(0f, d.HuntAt - Time.time):0} s" : "");
        return $"Noticed {d.Encounters} ever, {d.Count} since the last hunt. Hunts {d.Hunts}. {why}.";
    }

    private void UpdatePins()
    {
        if (!Minimap.instance) return;
        pinGone.Clear();
        // A pin is dropped when test mode is off, its Hufsa has been destroyed, or it is
        // vanishing.
        foreach (var kv in pins)
            if (!testMode || !kv.Key || kv.Key.Vanishing) pinGone.Add(kv.Key);
        foreach (var e in pinGone) { Minimap.instance.RemovePin(pins[e]); pins.Remove(e); }
        if (!testMode) return;
        foreach (var e in HufsaEntity.Instances)
        {
            if (e.Vanishing) continue;
            if (pins.TryGetValue(e, out var pin))
            {
                // A pin is moved only after its Hufsa has shifted 2 m or more (squared distance
                // 4), so a still or slow Hufsa keeps the same pin.
                if ((pin.m_pos - e.transform.position).sqrMagnitude < 4f) continue;
                Minimap.instance.RemovePin(pin);
            }
            pins[e] = Minimap.instance.AddPin(e.transform.position, Minimap.PinType.Icon3, e.IsHunter ? "Hufsa (hunting)" : "Hufsa", false, false);
        }
    }

    /// <summary>Appears where the camera looks, for `seconds`.</summary>
    public bool FadeTest(float distance, float seconds)
    {
        Player p = Player.m_localPlayer;
        Transform cam = GameCamera.instance ? GameCamera.instance.transform : null;
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Hufsa_Watcher") : null;
        if (!p || !cam || !prefab) return false;
        // Uses only the horizontal part of the camera's facing; looking almost straight up or down
        // leaves no direction and the test fails.
        Vector3 flat = cam.forward;
        flat.y = 0f;
        if (flat.sqrMagnitude < 0.01f) return false;
        flat.Normalize();
        // Never closer than 3 m; the height snaps to the ground when the zone system can supply
        // it, otherwise it stays at the player's height.
        Vector3 pos = p.transform.position + flat * Mathf.Max(3f, distance);
        if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(pos, out float h)) pos.y = h;
        // Faces back toward the player.
        var go = Instantiate(prefab, pos, Quaternion.LookRotation(-flat));
        HufsaEntity e = go.GetComponent<HufsaEntity>();
        if (!e) return false;
        e.MarkDebug(seconds);
        e.MarkForced();
        return true;
    }

    /// <summary>
    /// Always logs; the HUD message appears only when a MessageHud exists, top-left unless center
    /// is set.
    /// </summary>
    private void Say(string text, bool center = false)
    {
        HufsaPlugin.Log.LogInfo("[debug] " + text);
        if (MessageHud.instance)
            MessageHud.instance.ShowMessage(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft,
                "<color=#9FD4FF>[Hufsa debug] " + text + "</color>");
    }
}
