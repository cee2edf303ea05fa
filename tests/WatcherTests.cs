using UnityEngine;
using Xunit;

namespace Hufsa.Tests
{
    public class WatcherTests
    {
        /// <summary>
        /// A destroyed Unity object tests false with !, so this counts both a destroyed watcher and
        /// one still fading with Vanishing set.
        /// </summary>
        private static bool Gone(HufsaEntity w) => !w || w.Vanishing;

        private static HufsaEntity Seen(Player me)
        {
            // The camera aims at the watcher for 0.4 seconds so LookRate rises above zero, then
            // turns away behind the player.
            HufsaEntity w = World.Place(hunter: false, me.transform.position + Vector3.forward * 70f);
            StandInWorld.AimCamera(w.transform.position + Vector3.up * 2.5f);
            World.Run(0.4f);
            Assert.True(w.LookRate > 0f);
            StandInWorld.AimCamera(me.transform.position - Vector3.forward * 50f);
            return w;
        }

        [Fact]
        public void WalkingUpToItMakesItLeave()
        {
            Player me = World.Fresh();
            StandInWorld.AimCamera(me.transform.position - Vector3.forward * 50f);
            World.Run(0.1f);
            HufsaEntity w = World.Place(hunter: false, me.transform.position + Vector3.forward * 70f);
            int mark = World.Mark;
            me.SetMoveDir(Vector3.forward);
            // At most 60 half-second steps, 30 simulated seconds, stopping once it is gone.
            for (int i = 0; i < 60 && !Gone(w); i++) World.Run(0.5f);
            me.SetMoveDir(Vector3.zero);
            Assert.True(Gone(w));
            // The mark from before the walk keeps earlier log text out of the match.
            Assert.Matches("Watcher leaves: (you came too close|you walked at it)", World.LogSince(mark));
        }

        [Fact]
        public void LookingAwayMovesItCloserOutOfViewOrItIsGone()
        {
            Player me = World.Fresh();
            try
            {
                HufsaConfig.LookAwayVanishChance.Value = 0f;
                HufsaEntity w = Seen(me);
                Vector3 was = w.transform.position;
                World.Run(HufsaConfig.WatcherLookAwaySeconds.Value + 0.5f);
                Assert.False(Gone(w));
                Assert.NotEqual(was, w.transform.position);
                Assert.True(Vector3.Distance(me.transform.position, w.transform.position) < Vector3.Distance(me.transform.position, was));
                Vector3 vp = Camera.main.WorldToViewportPoint(w.transform.position + Vector3.up * 2f);
                // On screen means z above zero and x and y inside 0 to 1, so the new spot must
                // fail that test.
                Assert.False(vp.z > 0f && vp.x > 0f && vp.x < 1f && vp.y > 0f && vp.y < 1f);

                HufsaConfig.LookAwayVanishChance.Value = 1f;
                w = Seen(World.Fresh());
                World.Run(HufsaConfig.WatcherLookAwaySeconds.Value + 0.5f);
                Assert.True(Gone(w));
            }
            finally { HufsaConfig.LookAwayVanishChance.Value = (float)HufsaConfig.LookAwayVanishChance.DefaultValue; }
        }

        [Fact]
        public void LeftAloneItIsGoneAfterItsLifetime()
        {
            Player me = World.Fresh();
            try
            {
                HufsaConfig.WatcherLifetime.Value = 5f;
                StandInWorld.AimCamera(me.transform.position - Vector3.forward * 50f);
                World.Run(0.1f);
                HufsaEntity w = World.Place(hunter: false, me.transform.position + Vector3.forward * 70f);
                World.Run(4f);
                Assert.False(Gone(w));
                // With a 5 second lifetime, 4 seconds in it remains, and fade time plus 1.5
                // seconds later the object itself must be destroyed.
                World.Run(HufsaConfig.FadeSeconds.Value + 1.5f);
                Assert.True(!w);
            }
            finally { HufsaConfig.WatcherLifetime.Value = (float)HufsaConfig.WatcherLifetime.DefaultValue; }
        }
    }
}
