/*
 * Checks plugin start-up and configuration. Loading must log the version, write the config file
 * and register the prefabs, the chill effect and the hufsa command. Binding a config file from
 * before the migrations must move old default values to the current ones and leave hand-edited
 * values alone.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Xunit;

namespace Hufsa.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadsThroughTheChainLoader()
        {
            World.Fresh();
            Assert.Contains("Hufsa 0.2.3 loaded", World.Log.ToString());
            // The config file is named after PluginGUID and lies in BepInEx's config folder.
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, HufsaPlugin.PluginGUID + ".cfg")));
            foreach (string prefab in new[] { HufsaPrefabs.HunterName, HufsaPrefabs.WatcherName, HufsaFrozenVictim.PrefabName })
                Assert.NotNull(ZNetScene.instance.GetPrefab(prefab));
            Assert.NotNull(ObjectDB.instance.GetStatusEffect(SE_HufsaChill.Hash));
            Assert.True(Terminal.commands.ContainsKey("hufsa"));
        }

        [Fact]
        public void ConfigIsWrittenAndOldDefaultsMigrated()
        {
            World.Fresh();
            string dir = Path.Combine(World.Root, "cfgtest");
            Directory.CreateDirectory(dir);
            try
            {
                string fresh = Path.Combine(dir, "fresh.cfg");
                // Passing true makes ConfigFile save when created, so the bound file can be read
                // straight back.
                HufsaConfig.Bind(new ConfigFile(fresh, true));
                string text = File.ReadAllText(fresh);
                foreach (string section in new[] { "1 - Spawning", "2 - Watcher", "3 - Hunter", "4 - Aura", "5 - Visuals", "6 - Audio", "9 - Internal" })
                    Assert.Contains("[" + section + "]", text);
                Assert.Contains("DefaultsVersion = 4", text);

                // A file from before the migrations, still holding old defaults.
                string old = text.Replace("DefaultsVersion = 4", "DefaultsVersion = 0")
                    .Replace("SafePlaceSeconds = 25", "SafePlaceSeconds = 60")
                    .Replace("FadeSeconds = 0.5", "FadeSeconds = 1.2")
                    .Replace("StareLimitMin = 2.4", "StareLimitMin = 4");
                // 0.7 is handled as an old default: binding moves MaxSlow to 0.6 and rewrites the
                // file's DefaultsVersion to 4.
                Bind(Path.Combine(dir, "old.cfg"), old.Replace("MaxSlow = 0.6", "MaxSlow = 0.7"));
                Assert.Equal(0.6f, HufsaConfig.MaxSlow.Value);
                Assert.Equal(25f, HufsaConfig.SafeSeconds.Value);
                Assert.Equal(0.5f, HufsaConfig.FadeSeconds.Value);
                Assert.Equal(2.4f, HufsaConfig.StareLimitMin.Value);
                Assert.Contains("DefaultsVersion = 4", File.ReadAllText(Path.Combine(dir, "old.cfg")));

                // A value edited by hand stays.
                Bind(Path.Combine(dir, "edited.cfg"), old.Replace("MaxSlow = 0.6", "MaxSlow = 0.65"));
                Assert.Equal(0.65f, HufsaConfig.MaxSlow.Value);
            }
            finally { HufsaConfig.Bind(World.Plugin.Config); }
        }

        private static void Bind(string path, string text)
        {
            File.WriteAllText(path, text);
            HufsaConfig.Bind(new ConfigFile(path, true));
        }
    }
}
