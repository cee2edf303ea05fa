// The host's part for the tests: the chain loader loads Hufsa once, the stand-in world starts
// once, and each test begins with a fresh local player at night in the open.
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Hufsa;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hufsa.Tests
{
    internal static class World
    {
        public const float Frame = 1f / 30f;
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "hufsa-tests-" + System.Environment.ProcessId);
        public static HufsaPlugin Plugin;
        /// <summary>Everything logged, printed to the console or shown on the HUD.</summary>
        public static readonly StringWriter Log = new StringWriter();

        public static Player Fresh(float timeOfDay = 0.95f)
        {
            if (!Plugin)
            {
                System.Console.SetOut(Log);
                Paths.SetRoot(Path.Combine(Root, "BepInEx"));
                Plugin = (HufsaPlugin)Chainloader.LoadPlugins(typeof(HufsaPlugin).Assembly).Single();
                StandInWorld.Start();
                EngineLoop.Step(Frame);
                StandInWorld.Type("devcommands");
            }
            foreach (var e in HufsaEntity.Instances.ToList()) ZNetScene.instance.Destroy(e.gameObject);
            foreach (var v in Object.FindObjectsOfType<HufsaFrozenVictim>()) ZNetScene.instance.Destroy(v.gameObject);
            if (Player.m_localPlayer) ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
            HufsaStare.WindingUp = null;
            // A new session on the server: no hunt running, no cooldowns.
            Object.DestroyImmediate(Plugin.GetComponent<HufsaSpawner>());
            Plugin.gameObject.AddComponent<HufsaSpawner>();
            StandInWorld.SetBiome(Heightmap.Biome.Meadows);
            StandInWorld.SetEnvironment("Clear");
            StandInWorld.SetTimeOfDay(timeOfDay);
            StandInWorld.ReleaseCamera();
            EngineLoop.Step(Frame);
            Player me = StandInWorld.SpawnLocalPlayer(new Vector3(0f, 0f, -200f));
            EngineLoop.Run(0.5f, Frame);
            return me;
        }

        public static int Mark => Log.GetStringBuilder().Length;
        public static string LogSince(int mark) => Log.ToString().Substring(mark);

        /// <summary>Sets a config value until the returned scope ends.</summary>
        public static System.IDisposable Set<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value)
        {
            T was = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = was);
        }

        private sealed class Undo : System.IDisposable
        {
            private readonly System.Action undo;
            public Undo(System.Action undo) => this.undo = undo;
            public void Dispose() => undo();
        }

        public static void Run(float seconds) => EngineLoop.Run(seconds, Frame);

        public static HufsaEntity[] Hufsas(bool hunter) => HufsaEntity.Instances.Where(e => e.IsHunter == hunter).ToArray();

        /// <summary>Places a Hufsa of the given kind with the plugin's own prefab, as the game instantiates it.</summary>
        public static HufsaEntity Place(bool hunter, Vector3 at)
        {
            var prefab = ZNetScene.instance.GetPrefab(hunter ? HufsaPrefabs.HunterName : HufsaPrefabs.WatcherName);
            ZoneSystem.instance.GetGroundHeight(at, out float y);
            at.y = y;
            var go = Object.Instantiate(prefab, at, Quaternion.identity);
            EngineLoop.Step(Frame);
            return go.GetComponent<HufsaEntity>();
        }

        public static string Console(string line)
        {
            int before = global::Console.instance.GetLines().Count;
            StandInWorld.Type(line);
            return string.Join("\n", global::Console.instance.GetLines().Skip(before));
        }
    }
}
