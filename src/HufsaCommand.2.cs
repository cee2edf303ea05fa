/*
 * Console command that picks an action from its first argument: toggle a debug mode, read or set
 * the Watcher sighting count, report the weather at the local player's position, or spawn a
 * Watcher or Hunter near the local player. It matches on the lowercased argument, using prefixes
 * for most subcommands, and with no argument it spawns a Watcher.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Hufsa;

internal class HufsaCommand : ConsoleCommand
{
  public override string Name { get { return "hufsa"; } }
  public override string Help { get { return "hufsa watcher|hunter|weather|dread [n]|testmode|availableSpots - spawn a Hufsa near you (ignores time of day), check the weather, show/set your Watcher sightings, or toggle a debug mode"; } }
  public override bool IsCheat { get { return true; } }

  public override void Run(string[] args)
  {
    // Lowercasing lets "availableSpots" from the option list match the "availablespots" check
    // below.
    var sub = args.Length > 0 ? args[0].ToLowerInvariant() : "watcher";

    if (sub == "testmode" && HufsaDebug.Instance) { HufsaDebug.Instance.ToggleTestMode(); return; }
    if (sub == "availablespots" && HufsaDebug.Instance) { HufsaDebug.Instance.ToggleSpots(); return; }

    // Prefix match, so "dr" or "dread" both work. A second argument that is not an integer leaves
    // the count unchanged, and the count is still printed.
    if (sub.StartsWith("dr") && HufsaDread.Instance)
    {
      if (args.Length > 1 && int.TryParse(args[1], out var n)) HufsaDread.Instance.SetCount(n);
      Console.instance.Print($"Watcher sightings: {HufsaDread.Instance.Count}/{HufsaConfig.SightingsForHunt.Value} (a hunt starts on the next night you can be hunted once it's full)");
      return;
    }

    if (sub.StartsWith("we"))
    {
      Vector3 pos = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
      Console.instance.Print($"Weather '{HufsaEntity.CurrentWeather()}' in {HufsaEntity.BiomeAt(pos)}: "
        + $"storm/fog={HufsaEntity.IsBadWeather()}, night={EnvMan.IsNight()}, "
        + $"Watcher can appear={HufsaEntity.IsWatcherTime(pos)}, Hunter can appear={HufsaEntity.IsHufsaTime(pos)}");
      return;
    }

    // Any word starting with "h" spawns a Hunter, and every other unmatched word spawns a Watcher.
    string type = sub.StartsWith("h") ? "Hufsa_Hunter" : "Hufsa_Watcher";
    var e = HufsaSpawner.SpawnNearLocalPlayer(type, true);
    Console.instance.Print(e ? "Spawned " + type : "Could not find a spot for " + type);
  }

  public override List<string> CommandOptionList()
  {
    return new List<string> { "watcher", "hunter", "weather", "dread", "testmode", "availableSpots" };
  }
}
