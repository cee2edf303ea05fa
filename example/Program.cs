// The host's part: BepInEx's chain loader loads Hufsa, the stand-in game starts its world with one
// local player, and each line read from standard input is either a host word (the player acting)
// or typed into the game's console.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Every step in this host advances the world by this fixed 1/30 s. A walk capped at 120 s is
    /// therefore at most about 3600 steps.
    /// </summary>
    private const float Frame = 1f / 30f;

    private static void Main()
    {
        // The plugin assembly is loaded before the world starts, so anything it hooks into the
        // start is already in place.
        Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Hufsa.dll")));
        StandInWorld.Start();
        // One frame runs before the local player spawns, and a full second of frames runs after
        // it, before any input is read.
        EngineLoop.Step(Frame);
        StandInWorld.SpawnLocalPlayer();
        EngineLoop.Run(1f, Frame);
        System.Console.WriteLine("Ready. Type console lines (hufsa ...) or: wait S, tod F, env NAME, biome NAME, goto X Z, walk X Z, look X Y Z, lookat watcher|hunter, me, screen, quit");

        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            // Empty entries are dropped, so repeated spaces do no harm and a blank line is
            // skipped.
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            if (w[0] == "quit") break;
            try
            {
                // A line that is not a host word goes to the game's console whole, trimmed only at
                // its ends.
                if (!Host(w)) StandInWorld.Type(line.Trim());
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                // Only a missing word or an unparseable number is caught here. For example, "goto
                // 5" reads w[2] and lands here.
                System.Console.WriteLine("? " + line);
            }
            // One frame is stepped after every line, whether it was a host word or a console line.
            EngineLoop.Step(Frame);
        }
    }

    /// <summary>
    /// The invariant culture makes "1.5" parse the same on any locale.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static bool Host(string[] w)
    {
        Player me = Player.m_localPlayer;
        switch (w[0])
        {
            case "wait": EngineLoop.Run(F(w[1]), Frame); return true;
            case "tod": StandInWorld.SetTimeOfDay(F(w[1])); return true;
            case "env": StandInWorld.SetEnvironment(w[1]); return true;
            // Biome names are matched without regard to case.
            case "biome": StandInWorld.SetBiome(Enum.Parse<Heightmap.Biome>(w[1], true)); return true;
            case "goto": me.transform.position = OnGround(F(w[1]), F(w[2])); return true;
            case "walk": Walk(me, OnGround(F(w[1]), F(w[2]))); return true;
            case "look": StandInWorld.AimCamera(new Vector3(F(w[1]), F(w[2]), F(w[3]))); return true;
            // Any word other than "hunter" searches for a watcher.
            case "lookat": LookAt(w[1] == "hunter"); return true;
            case "me": Me(me); return true;
            case "screen":
                foreach (string label in GUI.DrawnThisFrame) System.Console.WriteLine("[screen] " + label);
                return true;
        }
        return false;
    }

    private static Vector3 OnGround(float x, float z)
    {
        // The ground is sampled straight under x and z, and only the height it reports is used.
        ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float y);
        return new Vector3(x, y, z);
    }

    // Walks at the player's own speed (slowed by whatever slows it) until there, dead or 120 s on.
    private static void Walk(Player me, Vector3 to)
    {
        // The loop ends after 120 simulated seconds, or once the player is destroyed or dead.
        for (float t = 0f; t < 120f && me && !me.IsDead(); t += Frame)
        {
            Vector3 d = to - me.transform.position;
            d.y = 0f;
            // Being within 0.5 m horizontally counts as arrived, so a target 0.4 m away stops the
            // walk at once.
            if (d.magnitude < 0.5f) break;
            me.SetMoveDir(d.normalized);
            EngineLoop.Step(Frame);
        }
        if (me) me.SetMoveDir(Vector3.zero);
    }

    private static void LookAt(bool hunter)
    {
        // The hunter is found by its Character name and the watcher by its object name. Either
        // way, the camera aims 2.5 m above its root.
        foreach (Character c in UnityEngine.Object.FindObjectsOfType<Character>())
            if (hunter && c.m_name == "Hufsa") { StandInWorld.AimCamera(c.transform.position + Vector3.up * 2.5f); return; }
        if (!hunter)
            foreach (ZNetView v in UnityEngine.Object.FindObjectsOfType<ZNetView>())
                if (v.name.StartsWith("Hufsa_Watcher")) { StandInWorld.AimCamera(v.transform.position + Vector3.up * 2.5f); return; }
        System.Console.WriteLine("No " + (hunter ? "hunter" : "watcher") + " here.");
    }

    private static void Me(Player me)
    {
        // Unity's bool check also catches a player whose object was destroyed.
        if (!me) { System.Console.WriteLine("No player."); return; }
        Vector3 p = me.transform.position;
        System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
            "pos ({0:0.0}, {1:0.0}, {2:0.0}) health {3:0.#} stamina {4:0.#} dead {5} day {6} time {7:0.00} night {8}",
            p.x, p.y, p.z, me.GetHealth(), me.GetStamina(), me.IsDead(), StandInWorld.Day, StandInWorld.TimeOfDay, StandInWorld.IsNight));
        foreach (StatusEffect se in me.GetSEMan().GetStatusEffects())
            System.Console.WriteLine("  effect " + se.name + " (" + se.m_name + ")");
        // Every networked object whose name starts with "Hufsa_" is listed with its distance from
        // the player, with "(Clone)" removed from the name.
        foreach (ZNetView v in UnityEngine.Object.FindObjectsOfType<ZNetView>())
            if (v.name.StartsWith("Hufsa_"))
                System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0} at {1:0.0} m",
                    v.name.Replace("(Clone)", ""), Vector3.Distance(p, v.transform.position)));
    }
}
