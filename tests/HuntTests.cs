/*
 * Plays the Hunter's life cycle out in a fresh world. A long stare at a Watcher 60 m away turns it
 * into a Hunter. The Hunter vanishes at dawn or once its prey has stayed safe past SafeSeconds.
 * Refuge and unreachable flags are kept on the player's ZDO, and the night-hunt roll is made at
 * nightfall. A death leaves a statue that breaks into ice. The last test checks how a Hunter
 * reaches a player behind a building.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Hufsa.Tests
{
    // The stare that turns a Watcher, the Hunter's chase and leaving, night hunts and hunt state.
    public class HuntTests
    {
        /// <summary>
        /// Standing here sets the refuge flag and makes the player not huntable, and a door stands
        /// near it, as the tests below check.
        /// </summary>
        private static readonly Vector3 Hut = new Vector3(24f, 0f, -24f);

        [Fact]
        public void StaringTooLongTurnsAWatcherIntoAHunter()
        {
            Player me = World.Fresh();
            World.Console("hufsa dread 0 0 0 1"); // one noticed before: this one is no harmless lesson
            int mark = World.Mark;
            HufsaEntity watcher = World.Place(hunter: false, me.transform.position + Vector3.forward * 60f);
            StandInWorld.AimCamera(watcher.transform.position + Vector3.up * 2.5f);
            // At most 40 steps of 0.5 s, so the stare has up to 20 s to turn the Watcher; the loop
            // stops as soon as a Hunter exists.
            for (int i = 0; i < 40 && World.Hufsas(hunter: true).Length == 0; i++) World.Run(0.5f);

            string log = World.LogSince(mark);
            // Two, because the dread command above already recorded one noticed Watcher.
            Assert.Contains("Watcher noticed (2 so far)", log);
            Assert.Contains("Stared at a Watcher too long: it is coming", log);
            Assert.Contains("The Watcher you stared at has started hunting you", log);
            Assert.Single(World.Hufsas(hunter: true));
            // Unity's bool conversion is false for a destroyed object, so this checks that the
            // Watcher itself is gone and a separate Hunter took its place.
            Assert.True(!watcher);
            Assert.Contains(AudioSource.StartedClips, c => c && c.name == "hufsa_sting1");
        }

        [Fact]
        public void TheHunterLeavesAtDawnAndWhenItsPreyIsSafe()
        {
            Player me = World.Fresh();
            HufsaEntity hunter = World.Place(hunter: true, me.transform.position + Vector3.forward * 40f);
            World.Run(1f);
            Assert.False(hunter.Vanishing);
            // Setting the time to 0.45 simulates daytime. The check accepts a Hunter that is still
            // fading out as well as one already destroyed.
            StandInWorld.SetTimeOfDay(0.45f);
            World.Run(0.5f);
            Assert.True(!hunter || hunter.Vanishing);

            me = World.Fresh();
            me.transform.position = Hut;
            World.Run(1f);
            Assert.False(HufsaHuntState.IsHuntable(me));
            int mark = World.Mark;
            // With SafeSeconds at 3, the Hunter must still be there after 2 s and gone or
            // vanishing after 5 s, which pins the window between those times.
            using (World.Set(HufsaConfig.SafeSeconds, 3f))
            {
                hunter = World.Place(hunter: true, Hut + Vector3.forward * 40f);
                World.Run(2f);
                Assert.False(hunter.Vanishing);
                World.Run(3f);
                Assert.True(!hunter || hunter.Vanishing);
                Assert.Contains("Hunt: prey " + ZNet.GetUID() + " is safe", World.LogSince(mark));
            }
        }

        [Fact]
        public void HuntStateFlagsOnThePlayersZdo()
        {
            Player me = World.Fresh();
            ZDO zdo = me.m_nview.GetZDO();
            // A fresh player out in the open starts huntable.
            Assert.True(HufsaHuntState.IsHuntable(zdo));

            me.transform.position = Hut;
            World.Run(1f);
            Assert.True(zdo.GetBool(HufsaHuntState.RefugeKey));

            // Raised 34 m and put in the Ocean biome, the player loses the refuge flag yet gains
            // the unreachable flag, which alone makes them not huntable.
            me.transform.position = new Vector3(0f, 34f, -200f);
            StandInWorld.SetBiome(Heightmap.Biome.Ocean);
            World.Run(1f);
            Assert.False(zdo.GetBool(HufsaHuntState.RefugeKey));
            Assert.True(zdo.GetBool(HufsaHuntState.UnreachableKey));
            Assert.False(HufsaHuntState.IsHuntable(zdo));
        }

        [Fact]
        public void NightfallRollsRestNightsAndTheHuntArriving()
        {
            // Starting at 0.6 and then jumping to 0.95 makes the world cross nightfall, which is
            // when the night roll is made.
            Player me = World.Fresh(timeOfDay: 0.6f);
            int mark = World.Mark;
            // A base and cap of 1 make the night roll certain, which the "100 %" matched below
            // relies on.
            using (World.Set(HufsaConfig.NightHuntBase, 1f))
            using (World.Set(HufsaConfig.NightHuntCap, 1f))
            {
                World.Console("hufsa dread 1 0 1 3"); // one hunt behind it, one rest night left
                StandInWorld.SetTimeOfDay(0.95f);
                World.Run(0.5f);
                // This first nightfall uses up the single rest night set above, so no hunt is
                // rolled yet.
                Assert.Contains("resting from it (0 more)", World.LogSince(mark));

                // The next day is started before dusk so that a second nightfall can be crossed,
                // and this time the roll is made.
                StandInWorld.SetDay(StandInWorld.Day + 1, 0.6f);
                World.Run(0.5f);
                StandInWorld.SetTimeOfDay(0.95f);
                World.Run(0.5f);
                Assert.Matches(@"Night \d+: 100 ?% it comes \(0 quiet nights\): it will", World.LogSince(mark));
                Assert.True(HufsaDread.Instance.HuntAt > 0f);

                // Brings the scheduled hunt forward to 2 s, and the 3 s run lets it arrive.
                World.Console("hufsa dread night 2");
                World.Run(3f);
                Assert.Contains("Night hunt: it comes for you", World.LogSince(mark));
                Assert.Contains("Night hunt for " + ZNet.GetUID(), World.LogSince(mark));
                Assert.Single(World.Hufsas(hunter: true));
                // The hunt count stored in the player's custom data goes from the 1 set above to
                // 2, and it is kept as a string.
                Assert.Equal("2", me.m_customData["hufsa_hunts"]);
            }
        }

        [Fact]
        public void TheStatueIsDressedNamedAndBreaksIntoIce()
        {
            Player me = World.Fresh();
            World.Console("hufsa frozen");
            World.Run(0.5f);
            HufsaFrozenVictim statue = Object.FindObjectsOfType<HufsaFrozenVictim>().Single();
            Assert.Equal("Frozen " + me.GetPlayerName(), statue.GetHoverName());
            Assert.NotEmpty(statue.GetComponentsInChildren<SkinnedMeshRenderer>());

            var hit = new HitData();
            // A pickaxe hit this large is meant to break the statue in one blow.
            hit.m_damage.m_pickaxe = 10000f;
            statue.GetComponent<Destructible>().Damage(hit);
            World.Run(0.5f);
            Assert.True(!statue);
            ItemDrop ice = Object.FindObjectsOfType<ItemDrop>().Single(i => i.name.StartsWith("Ice"));
            // InRange is inclusive, so the ice drop may hold 2, 3, 4 or 5 pieces.
            Assert.InRange(ice.m_itemData.m_stack, 2, 5);
        }

        [Fact]
        public void ABuildingInTheWayIsGotThroughOrOver()
        {
            // Passing through turned off: it tries the door, and once it is away from it the door
            // is solid to it again.
            Player me = World.Fresh();
            // The player is raised near the Hut while the Hunter is placed 30 m away on its far
            // side, so the building stands between them.
            me.transform.position = Hut + new Vector3(0f, 34f, 3.5f);
            int mark = World.Mark;
            using (World.Set(HufsaConfig.PassThroughBuildingsAfter, 0f))
            {
                HufsaEntity hunter = World.Place(hunter: true, Hut - Vector3.forward * 30f);
                World.Run(35f);
                Assert.Contains("Hufsa is going for the door", World.LogSince(mark));
                Door door = Object.FindObjectsOfType<Door>().Single();
                // After 35 s the Hunter must be more than 4 m from the door, and none of the
                // door's colliders may still be set to ignore its body.
                Assert.True(Vector3.Distance(hunter.transform.position, door.transform.position) > 4f);
                Collider body = hunter.GetComponent<Collider>();
                Assert.DoesNotContain(door.GetComponentsInChildren<Collider>(), c => Physics.GetIgnoreCollision(body, c));
            }

            me = World.Fresh();
            me.transform.position = Hut + new Vector3(0f, 34f, 3.5f);
            mark = World.Mark;
            World.Place(hunter: true, Hut - Vector3.forward * 30f);
            // Up to 120 steps of 0.5 s, or 60 s in all, stopping at the player's death.
            for (int i = 0; i < 120 && !me.IsDead(); i++) World.Run(0.5f);
            // With default settings, any of the three ways past the building counts, as long as
            // the player ends up dead.
            Assert.Matches("Hufsa is (going for the door|passing through the building|going over what's in its way)", World.LogSince(mark));
            Assert.True(me.IsDead());
        }
    }
}
