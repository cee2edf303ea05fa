// Stand-in for Jotunn's CreatureManager: keeps the mods' creatures (their prefabs registered with
// ZNetScene through the PrefabManager) and tells mods when the game's creatures can be cloned.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class CreatureManager
    {
        private static CreatureManager instance;
        private static readonly ManualLogSource log = new ManualLogSource("Jotunn");

        private readonly List<CustomCreature> creatures = new List<CustomCreature>();

        public static CreatureManager Instance => instance ??= new CreatureManager();

        /// <summary>Raised each time ZNetScene has woken with the game's prefabs.</summary>
        public static event Action OnVanillaCreaturesAvailable;

        public bool AddCreature(CustomCreature customCreature)
        {
            if (customCreature?.Prefab == null)
            {
                log.LogWarning("A creature without a prefab was not added");
                return false;
            }
            if (customCreature.Prefab.GetComponent<Character>() == null)
            {
                log.LogWarning("Creature " + customCreature.Prefab.name + " has no Character, not added");
                return false;
            }
            creatures.RemoveAll(c => c.Prefab == null);
            if (creatures.Exists(c => c.Prefab.name == customCreature.Prefab.name))
            {
                log.LogWarning("Creature " + customCreature.Prefab.name + " already exists, not added");
                return false;
            }
            creatures.Add(customCreature);
            PrefabManager.Instance.AddPrefab(customCreature.Prefab);
            return true;
        }

        /// <summary>Calls each handler; one that throws is logged and the rest still run.</summary>
        internal static void RaiseVanillaCreaturesAvailable()
        {
            Action handlers = OnVanillaCreaturesAvailable;
            if (handlers == null)
            {
                return;
            }
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    log.LogError("OnVanillaCreaturesAvailable handler failed: " + e);
                }
            }
        }
    }
}
