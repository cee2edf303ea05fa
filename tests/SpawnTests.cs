/*
 * Runs the server's spawn checks with shortened config values. A guaranteed Watcher must appear
 * and come back some time after it slips away. With ForceEveryNight set, nightfall must start a
 * hunt for the one player present.
 */
using UnityEngine;
using Xunit;

namespace Hufsa.Tests
{
    // The server's spawn rolls, through the routed RPCs, as the spawner runs them each frame.
    public class SpawnTests
    {
        [Fact]
        public void GuaranteedWatcherComesAndReturnsAfterAVanish()
        {
            World.Fresh();
            // Checks every 2 s with no wait for the guarantee. The first Watcher appears at the 2
            // s check. After it slips away, the 2 s check finds none because 3 s have not yet
            // passed, and the check 4 s after slipping away brings one back.
            using (World.Set(HufsaConfig.SpawnCheckInterval, 2f))
            using (World.Set(HufsaConfig.WatcherGuaranteeWithin, 0f))
            using (World.Set(HufsaConfig.RespawnAfterVanish, 3f))
            {
                Assert.Empty(World.Hufsas(hunter: false));
                World.Run(2f);
                HufsaEntity first = Assert.Single(World.Hufsas(hunter: false));

                first.SlipAway();
                World.Run(2f);
                Assert.Empty(World.Hufsas(hunter: false));
                World.Run(2f);
                Assert.Single(World.Hufsas(hunter: false));
            }
        }

        [Fact]
        public void NightfallIsForcedIntoAHunt()
        {
            World.Fresh(timeOfDay: 0.6f);
            int mark = World.Mark;
            using (World.Set(HufsaConfig.SpawnCheckInterval, 1f))
            using (World.Set(HufsaConfig.ForceEveryNight, true))
            {
                // Two seconds at 0.6 must spawn nothing, so the Hunter found later can only come
                // from the nightfall check.
                World.Run(2f);
                Assert.Empty(HufsaEntity.Instances);
                StandInWorld.SetTimeOfDay(0.95f);
                World.Run(2f);
                Assert.Contains("Nightfall: forcing Hufsa spawns for 1 player(s)", World.LogSince(mark));
                Assert.Contains("Hunt: hunting " + ZNet.GetUID(), World.LogSince(mark));
                Assert.Single(World.Hufsas(hunter: true));
            }
        }
    }
}
