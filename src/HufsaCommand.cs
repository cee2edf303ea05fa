/*
 * Provides the cheat console command "hufsa". Run branches on the first argument, lowercased and
 * defaulting to watcher. Some words match exactly and others by prefix, checked in a fixed order,
 * and anything unmatched spawns a Watcher near the player, or a Hunter if it starts with "h".
 * CommandOptionList returns the words offered for completion.
 */
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Entities;

namespace Hufsa
{
    internal class HufsaCommand : ConsoleCommand
    {
        public override string Name => "hufsa";
        public override string Help => "hufsa watcher|hunter|weather|dread [hunts quiet rest noticed]|dread night [s]|frozen|fadetest [m] [s]|testmode|availableSpots - spawn a Hufsa near you (ignores time of day), check the weather, show/set your dread state or bring a night hunt, preview the frozen statue, or toggle a debug mode";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            string which = args.Length > 0 ? args[0].ToLowerInvariant() : "watcher";
            // Input is lowercased, so availableSpots matches as availablespots. Without a
            // HufsaDebug instance these words fall through to a Watcher spawn.
            if (which == "testmode" && HufsaDebug.Instance) { HufsaDebug.Instance.ToggleTestMode(); return; }
            if (which == "availablespots" && HufsaDebug.Instance) { HufsaDebug.Instance.ToggleSpots(); return; }
            if (which == "probeshot")
            {
                HufsaSight.DumpNextMeasurement();
                Console.instance.Print("The next sight measurement is saved as hufsa_probe_scene/alone.png in the BepInEx folder.");
                return;
            }
            // Prefix match, so fade and fadetest both land here. Distance defaults to 20 and
            // seconds to 3 when missing or unparsable.
            if (which.StartsWith("fade"))
            {
                float m = args.Length > 1 && float.TryParse(args[1], out float dm) ? dm : 20f;
                float s = args.Length > 2 && float.TryParse(args[2], out float ds) ? ds : 3f;
                bool ok = HufsaDebug.Instance && HufsaDebug.Instance.FadeTest(m, s);
                Console.instance.Print(ok ? $"A Watcher {m:0} m ahead, fading in {s:0.#} s (counts for nothing)." : "Couldn't place it.");
                return;
            }
            if (which == "frozen")
            {
                bool ok = HufsaFrozenVictim.Preview(Player.m_localPlayer);
                Console.instance.Print(ok ? "A frozen you stands in front of you." : "Couldn't make the statue (see the log).");
                return;
            }
            // Prefix dr. Without a HufsaDread instance this falls through to a Watcher spawn.
            if (which.StartsWith("dr") && HufsaDread.Instance)
            {
                if (args.Length > 1 && args[1] == "night")
                {
                    // The delay defaults to 25 s when missing or unparsable.
                    float eta = args.Length > 2 && float.TryParse(args[2], out float s) ? s : 25f;
                    HufsaDread.Instance.ScheduleIn(eta);
                    Console.instance.Print($"A night hunt comes in {eta:0} s (only at night, outdoors).");
                    return;
                }
                else if (args.Length > 4 && int.TryParse(args[1], out int hunts) && int.TryParse(args[2], out int quiet)
                    && int.TryParse(args[3], out int rest) && int.TryParse(args[4], out int noticed))
                    HufsaDread.Instance.SetState(hunts, quiet, rest, noticed);
                // With neither "night" nor four integers, the current state is only printed.
                Console.instance.Print(HufsaDebug.State());
                return;
            }
            // Prefix we. Prints the weather and the spawn-time checks at the player's position, or
            // at the origin when there is no player.
            if (which.StartsWith("we"))
            {
                Vector3 here = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
                Console.instance.Print($"Weather '{HufsaEntity.CurrentWeather()}' in {HufsaEntity.BiomeAt(here)}: "
                    + $"storm/fog={HufsaEntity.IsBadWeather()}, night={EnvMan.IsNight()}, "
                    + $"Watcher can appear={HufsaEntity.IsWatcherTime(here)}, Hunter can appear={HufsaEntity.IsHufsaTime(here)}");
                return;
            }

            // Any leftover word starting with h spawns a Hunter, hunter included; every other word
            // spawns a Watcher.
            string prefab = which.StartsWith("h") ? "Hufsa_Hunter" : "Hufsa_Watcher";
            HufsaEntity hufsa = HufsaSpawner.SpawnNearLocalPlayer(prefab, true);
            Console.instance.Print(hufsa ? "Spawned " + prefab : "Could not find a spot for " + prefab);
        }

        public override List<string> CommandOptionList()
        {
            return new List<string> { "watcher", "hunter", "weather", "dread", "testmode", "availableSpots", "probeshot", "frozen", "fadetest" };
        }
    }
}
