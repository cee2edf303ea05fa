/*
 * Drives the hufsa console command through World.Console and checks the text each call returns,
 * the log it writes and what it leaves in the scene. The first test walks the tab-completion list
 * and calls each word once. The second toggles testmode and availableSpots on and off, then checks
 * that the probe shot's file only appears once the camera has been aimed at a Watcher.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace Hufsa.Tests
{
    // The hufsa console command, word by word, and the debug views it opens.
    public class CommandTests
    {
        [Fact]
        public void EveryWordInTheHelpAndOptionListWorks()
        {
            World.Fresh();
            var options = Terminal.commands["hufsa"].GetTabOptions();
            // Assert.Equal on sequences compares order as well as content, so a word added to or
            // moved in the command's option list must also be changed here.
            Assert.Equal(new[] { "watcher", "hunter", "weather", "dread", "testmode", "availableSpots", "probeshot", "frozen", "fadetest" }, options);

            Assert.Contains("Weather 'Clear' in Meadows: storm/fog=False, night=True", World.Console("hufsa weather"));
            Assert.Contains("Spawned Hufsa_Watcher", World.Console("hufsa watcher"));
            Assert.Contains("Spawned Hufsa_Hunter", World.Console("hufsa hunter"));
            // The reply shows the first number as hunts, the third as rest nights and the fourth
            // as noticed-ever, while the since-last-hunt count reads 0.
            Assert.Contains("Noticed 4 ever, 0 since the last hunt. Hunts 2. resting 1 more night(s).", World.Console("hufsa dread 2 3 1 4"));
            Assert.Contains("A night hunt comes in 9 s", World.Console("hufsa dread night 9"));
            // No time runs between these calls, so the 9 s set by "dread night 9" is still what
            // the reply reports once the rest nights are 0.
            Assert.Contains("coming in 9 s", World.Console("hufsa dread 2 3 0 4"));
            Assert.Contains("A frozen you stands in front of you.", World.Console("hufsa frozen"));
            Assert.Single(Object.FindObjectsOfType<HufsaFrozenVictim>());
            Assert.Contains("A Watcher 30 m ahead, fading in 2 s", World.Console("hufsa fadetest 30 2"));
        }

        [Fact]
        public void TestModeSpotsAndProbeShot()
        {
            Player me = World.Fresh();
            // The mark is taken before the commands, so LogSince only searches the lines they and
            // the later steps write.
            int mark = World.Mark;
            World.Console("hufsa testmode");
            World.Console("hufsa watcher");
            World.Run(0.5f);
            Assert.Contains("[Hufsa sight · rays]", string.Join("\n", GUI.DrawnThisFrame));
            Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "Hufsa");
            // A second testmode call switches the view off again, and after 0.1 s the map pin must
            // be gone.
            World.Console("hufsa testmode");
            World.Run(0.1f);
            Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_name == "Hufsa");

            World.Console("hufsa availableSpots");
            Assert.Matches(@"[1-9]\d* possible Watcher spots", World.LogSince(mark));
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "HufsaSpotPreview");
            World.Console("hufsa availableSpots");
            World.Run(0.1f);
            Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name == "HufsaSpotPreview");

            string shot = Path.Combine(Paths.BepInExRootPath, "hufsa_probe_scene", "alone.png");
            // Deleting any old shot first means the file found at the end can only have been
            // written during this test.
            if (File.Exists(shot)) File.Delete(shot);
            // The reply already names the file, but the file is only checked after the camera has
            // been aimed at a Watcher and time has run.
            Assert.Contains("alone.png", World.Console("hufsa probeshot"));
            HufsaEntity watcher = World.Hufsas(hunter: false).First();
            StandInWorld.AimCamera(watcher.transform.position + Vector3.up * 2.5f);
            World.Run(0.5f);
            Assert.True(File.Exists(shot));
        }
    }
}
