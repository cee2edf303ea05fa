// Stand-in for Jotunn's entities: console commands and the wrappers by which mods hand creatures
// and status effects to the managers.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A console command: Run gets the words typed after Name.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }

        public abstract string Help { get; }

        /// <summary>Cheat commands run only where the game allows cheats.</summary>
        public virtual bool IsCheat => false;

        public abstract void Run(string[] args);

        /// <summary>Words offered for tab completion after the command.</summary>
        public virtual List<string> CommandOptionList() => new List<string>();
    }

    public class CustomCreature
    {
        public CustomCreature(GameObject creaturePrefab, bool fixReference)
        {
            Prefab = creaturePrefab;
            FixReference = fixReference;
        }

        public GameObject Prefab { get; }

        /// <summary>Whether references to vanilla assets are to be fixed up (nothing to fix here).</summary>
        public bool FixReference { get; }
    }

    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public StatusEffect StatusEffect { get; }

        public bool FixReference { get; }
    }
}
