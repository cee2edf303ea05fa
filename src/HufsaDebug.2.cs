/*
 * Runs a debug test cycle and spot previews for the Watcher spirit, both driven from Update every
 * frame. Test mode spawns a Watcher near the local player and keeps a map pin on it. Once that
 * Watcher is gone or vanishing, it waits TestRespawnSeconds and spawns another, and a starting
 * hunt switches test mode off. Spot previews place copies of the Watcher visual on ring positions
 * around the player that pass the spawner's checks, and remove each copy as the player gets close.
 * Every message goes to the log and to the HUD.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hufsa;

/// <summary>
/// Tuning and test mode.
/// Test mode: with no hunter loaded it spawns a Watcher near the local player, pins it on the
/// map, and after it is gone it spawns the next one TestRespawnSeconds later, so you can watch
/// the sightings counter climb.
/// </summary>
internal class HufsaDebug : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; the static members check it before using it, so they do nothing before this
    /// component exists.
    /// </summary>
    internal static HufsaDebug Instance;

    private const float TestRespawnSeconds = 10f;

    private bool testMode;
    private HufsaEntity current;       // the test-mode spirit, if we are running it
    private Minimap.PinData pin;       // "Hufsa" icon on the map for it
    private Vector3 pinPos;
    /// <summary>
    /// Records that a spawn succeeded, so the moment that Watcher disappears is handled exactly
    /// once, even after current turns null or destroyed.
    /// </summary>
    private bool hadCurrent;
    /// <summary>
    /// A Time.time value; a spawn is only attempted once the clock reaches it.
    /// </summary>
    private float nextSpawnAt;

    /// <summary>True while test mode is driving spawns.</summary>
    public static bool TestMode => Instance && Instance.testMode;

    private void Awake() => Instance = this;

    /// <summary>Toggles the test spawn cycle.</summary>
    public void ToggleTestMode()
    {
        testMode = !testMode;
        // The running Watcher is only forgotten here, not destroyed. Setting nextSpawnAt to now
        // lets the first spawn happen on the next Update.
        current = null;
        ClearPin();
        hadCurrent = false;
        nextSpawnAt = Time.time;
        Say(testMode
            ? $"Test mode ON: a Watcher now, and another {TestRespawnSeconds:0} s after each one is gone. Sightings {Sightings()}."
            : "Test mode OFF.");
    }

    /// <summary>Reports a sighting while test mode runs.</summary>
    public static void OnSpotted(int count)
    {
        if (TestMode) Instance.Say($"SPOTTED! Sightings {count}/{HufsaConfig.SightingsForHunt.Value}", center: true);
    }

    public static void OnHuntStarted()
    {
        // A real hunt outside test mode leaves the debug state untouched.
        if (!TestMode) return;
        Instance.testMode = false;
        Instance.ClearPin();
        Instance.Say("The last one turned on you: hunt started. Test mode OFF.", center: true);
    }

    private static string Sightings() => $"{(HufsaDread.Instance ? HufsaDread.Instance.Count : 0)}/{HufsaConfig.SightingsForHunt.Value}";

    private void UpdateTestMode()
    {
        // The whole cycle pauses while any hunter is loaded. The timers keep their values, so a
        // spawn can follow as soon as the hunter is gone.
        if (!testMode || !Player.m_localPlayer || HufsaEntity.AnyHunterLoaded()) return;

        // A vanishing Watcher already counts as gone, so the respawn countdown starts when it
        // begins to vanish.
        if (current && !current.Vanishing)
        {
            UpdatePin(current.transform.position);
            return;
        }

        if (hadCurrent) // the last one just went away
        {
            hadCurrent = false;
            ClearPin();
            nextSpawnAt = Time.time + TestRespawnSeconds;
            Say($"Watcher gone. Next one in {TestRespawnSeconds:0} s.");
        }

        if (Time.time < nextSpawnAt) return;

        current = HufsaSpawner.SpawnNearLocalPlayer("Hufsa_Watcher", true);
        if (current)
        {
            hadCurrent = true;
            float dist = Vector3.Distance(Player.m_localPlayer.transform.position, current.transform.position);
            UpdatePin(current.transform.position);
            Say($"Watcher spawned {dist:0} m away (pinned on the map). Sightings {Sightings()}.");
        }
        else
        {
            // A failed spawn leaves hadCurrent false, so the retry comes after 3 s with no "gone"
            // message.
            nextSpawnAt = Time.time + 3f;
            Say("No spot for a Watcher here, trying again in 3 s.");
        }
    }

    private void UpdatePin(Vector3 at)
    {
        if (!Minimap.instance) return;
        // The pin is only re-added after the spirit moves 2 m or more (squared distance 4), rather
        // than every frame.
        if (pin != null && (at - pinPos).sqrMagnitude < 4f) return;
        ClearPin();
        pin = Minimap.instance.AddPin(at, Minimap.PinType.Icon3, "Hufsa", save: false, isChecked: false);
        pinPos = at;
    }

    private void ClearPin()
    {
        if (pin != null && Minimap.instance) Minimap.instance.RemovePin(pin);
        pin = null;
    }

    // Spot previews: a copy of the watcher visual stands on every candidate spot (same distance
    // bands and ground, biome, base and spot checks the spawner uses). Walking close enough
    // removes them, and running the command again clears them.
    private readonly List<GameObject> previews = new List<GameObject>();

    private const float PreviewStep = 8f;
    private const int MaxPreviews = 400;

    /// <summary>Toggles previews on every possible Watcher spot around you (rings every
    /// PreviewStep metres, capped at MaxPreviews).</summary>
    public void ToggleSpots()
    {
        // The same command creates previews when none exist and clears them otherwise.
        if (previews.Count > 0) { ClearPreviews(); Say("Spot previews cleared."); return; }

        var player = Player.m_localPlayer;
        var cam = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Hufsa_Watcher") : null;
        var visual = prefab ? prefab.transform.Find("HufsaVisual") : null;
        // Gives up silently if the player, camera or Watcher visual is missing.
        if (!player || !cam || !visual) return;

        var playerPos = player.transform.position;
        Vector3 from = cam.transform.position;
        bool low = HufsaEntity.LowVisibility(playerPos);
        // Low visibility uses its own fixed band; otherwise openness from 0 to 1 blends between
        // the watcher band and the open band. For example, with minimums of 30 and 60, openness
        // 0.5 gives 45 m.
        float open = low ? 0f : HufsaEntity.Openness(playerPos);
        float minDist = low ? HufsaConfig.LowVisibilityMinDistance.Value : Mathf.Lerp(HufsaConfig.WatcherMinDistance.Value, HufsaConfig.OpenSpawnMinDistance.Value, open);
        float maxDist = low ? HufsaConfig.LowVisibilityMaxDistance.Value : Mathf.Lerp(HufsaConfig.WatcherMaxDistance.Value, HufsaConfig.OpenSpawnMaxDistance.Value, open);
        int checks = 0;
        // The extra 0.01 keeps maxDist itself inside the loop despite float drift, and rings start
        // at minDist every 8 m.
        for (float dist = minDist; dist <= maxDist + 0.01f && previews.Count < MaxPreviews; dist += PreviewStep)
        {
            // The point count follows the ring's circumference so spots sit about 8 m apart, with
            // at least 8 per ring. At 40 m, 2π·40/8 ≈ 31.4, which gives 32 points 11.25° apart.
            int n = Mathf.Max(8, Mathf.CeilToInt(2f * Mathf.PI * dist / PreviewStep));
            for (int i = 0; i < n && previews.Count < MaxPreviews; i++)
            {
                checks++;
                var p = playerPos + Quaternion.Euler(0, i * 360f / n, 0) * Vector3.forward * dist;
                // Skips points with no ground height or less than 0.3 m above water.
                if (!ZoneSystem.instance.GetGroundHeight(p, out float g) || g < ZoneSystem.instance.m_waterLevel + 0.3f) continue;
                p.y = g;
                if (HufsaEntity.BiomeAt(p) == Heightmap.Biome.AshLands) continue;
                if (EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase, 5f)) continue;
                // Line of sight is judged from the camera, not the player's feet.
                if (!HufsaSpawner.IsGoodWatcherSpot(p, from, out _)) continue;

                previews.Add(MakePreview(visual.gameObject, p, playerPos));
            }
        }

        Say($"{previews.Count} possible Watcher spots {minDist:0}-{maxDist:0} m around you " +
            $"({checks} checked). Walk toward them; run the command again to clear.");
    }

    private static GameObject MakePreview(GameObject visual, Vector3 at, Vector3 lookAt)
    {
        Vector3 toPlayer = lookAt - at;
        toPlayer.y = 0;
        // The preview turns horizontally to face the player; if it stands almost on the player, it
        // keeps the identity rotation.
        var go = Object.Instantiate(visual, at, toPlayer.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toPlayer) : Quaternion.identity);
        go.name = "HufsaSpotPreview";
        // Particle and glow children are destroyed so only the figure remains.
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) Destroy(ps.gameObject);
        foreach (var g in go.GetComponentsInChildren<SilhouetteGlow>(true)) Destroy(g.gameObject);
        return go;
    }

    private void UpdatePreviews()
    {
        if (previews.Count == 0) return;
        // Distance checks run every 0.15 s rather than every frame.
        previewTimer -= Time.deltaTime;
        if (previewTimer > 0f) return;
        previewTimer = 0.15f;

        var player = Player.m_localPlayer;
        if (!player) { ClearPreviews(); return; }
        Vector3 eye = player.transform.position + Vector3.up * 1.6f;
        float vanish = HufsaConfig.WatcherVanishDistance.Value;
        for (int i = previews.Count - 1; i >= 0; i--)
        {
            var go = previews[i];
            if (!go) { previews.RemoveAt(i); continue; }
            float d = Vector3.Distance(go.transform.position, player.transform.position);
            // A preview disappears only when it is within the configured vanish distance plus 1 m
            // and also closer than the vanish distance computed for its spot from eye height.
            if (d <= vanish + 1f && d < HufsaEntity.WatcherVanishDistance(go.transform.position, eye))
            {
                Destroy(go);
                previews.RemoveAt(i);
            }
        }
    }

    private float previewTimer;

    private void ClearPreviews()
    {
        // Entries already destroyed elsewhere are skipped before the list is emptied.
        foreach (var go in previews) if (go) Destroy(go);
        previews.Clear();
    }

    private void Update()
    {
        UpdateTestMode();
        UpdatePreviews();
    }

    private void Say(string text, bool center = false)
    {
        // Everything said goes to the log; the HUD copy appears only while a MessageHud exists.
        Hufsa.HufsaPlugin.Log.LogInfo("[debug] " + text);
        if (MessageHud.instance)
            MessageHud.instance.ShowMessage(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft,
                "<color=#9FD4FF>[Hufsa debug] " + text + "</color>");
    }
}
