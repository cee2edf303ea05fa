/*
 * Reaches the mod through the game's own paths: routed RPCs, a Hunter catching the player, the
 * music manager, fireplaces and the loaded sound bank. Each test starts from World.Fresh and
 * checks what appears in the scene or the log.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Hufsa.Tests
{
    // The parts that the game's own steps reach: RPCs, death, music, fires and the sound bank.
    public class JoinTests
    {
        [Fact]
        public void RoutedSpawnRequestAndNightHuntArrive()
        {
            World.Fresh();
            // The spawn request is routed to the local player's own UID with the Watcher's prefab
            // name, and after 0.2 s exactly one Watcher must exist.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), HufsaSpawner.RpcRequestSpawn, HufsaPrefabs.WatcherName);
            World.Run(0.2f);
            Assert.Single(World.Hufsas(hunter: false));

            int mark = World.Mark;
            // The night-hunt RPC goes to the server peer. The server's log must then name this
            // player's UID, and one Hunter must appear.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), HufsaDread.RpcNightHunt);
            World.Run(0.5f);
            Assert.Contains("Night hunt for " + ZNet.GetUID(), World.LogSince(mark));
            Assert.Single(World.Hufsas(hunter: true));
        }

        [Fact]
        public void CaughtPlayerLeavesAStatueAndTheServerHears()
        {
            Player me = World.Fresh();
            int mark = World.Mark;
            World.Place(hunter: true, me.transform.position + new Vector3(0f, 0f, 12f));
            // Gives the Hunter up to 60 s to reach the player from 12 m away, then one more second
            // for the statue to appear.
            for (int i = 0; i < 120 && !me.IsDead(); i++) World.Run(0.5f);
            World.Run(1f);

            Assert.True(me.IsDead());
            Assert.NotEmpty(Object.FindObjectsOfType<HufsaFrozenVictim>());
            // The death must leave a frozen statue and no Ragdoll.
            Assert.Empty(Object.FindObjectsOfType<Ragdoll>());
            Assert.Contains("Hunt: " + ZNet.GetUID() + " died", World.LogSince(mark));
        }

        [Fact]
        public void GameMusicGivesWayToTheHuntersLoop()
        {
            Player me = World.Fresh();
            World.Run(1f);
            float alone = MusicMan.instance.m_musicSource.volume;
            // The baseline volume must be above zero, or the halving check below would pass
            // trivially.
            Assert.True(alone > 0f);

            World.Place(hunter: true, me.transform.position + new Vector3(0f, 0f, 25f));
            World.Run(3f);
            // A Hunter 25 m away must, within 3 s, bring the game music below half of its earlier
            // volume.
            Assert.True(MusicMan.instance.m_musicSource.volume < alone * 0.5f);
        }

        [Fact]
        public void FiresGoOutNearAHunterUnlessSwitchedOff()
        {
            World.Fresh();
            Fireplace fire = Object.FindObjectsOfType<Fireplace>().Single();
            Assert.True(fire.IsBurning());
            // The Hunter stands 5 m beyond ColdRadius, and IsBurning is checked without running
            // any time. The fire therefore goes out from the Hunter's presence alone, and setting
            // FireQuenchBeyondCold to -1 lights it again at once.
            World.Place(hunter: true, fire.transform.position + new Vector3(0f, 0f, HufsaConfig.ColdRadius.Value + 5f));
            Assert.False(fire.IsBurning());
            try
            {
                HufsaConfig.FireQuenchBeyondCold.Value = -1f;
                Assert.True(fire.IsBurning());
            }
            finally { HufsaConfig.FireQuenchBeyondCold.Value = (float)HufsaConfig.FireQuenchBeyondCold.DefaultValue; }
        }

        [Fact]
        public void SoundFilesLandInTheirGroups()
        {
            World.Fresh();
            // Each group must hold exactly one clip, matched by name.
            Assert.Equal(new[] { "hufsa_drone1" }, HufsaSoundBank.Drones.Select(c => c.name));
            Assert.Equal(new[] { "hufsa_breathloop1" }, HufsaSoundBank.BreathLoops.Select(c => c.name));
            Assert.Equal(new[] { "hufsa_sting1" }, HufsaSoundBank.Stings.Select(c => c.name));
            Assert.Equal(new[] { "hufsa_breath1" }, HufsaSoundBank.Breaths.Select(c => c.name));
        }
    }
}
