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
        // fixReference asks for references to vanilla assets to be fixed up: here there is nothing to fix.
        public CustomCreature(GameObject creaturePrefab, bool fixReference)
        {
            Prefab = creaturePrefab;
        }

        public GameObject Prefab { get; }
    }

    public class CustomStatusEffect
    {
        // fixReference: as for CustomCreature, nothing to fix here.
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        public StatusEffect StatusEffect { get; }
    }
}
