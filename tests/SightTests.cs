/*
 * Checks whether Watchers are seen. A Watcher 45 m away in the open, with the camera aimed at it,
 * must count as visible and faced, and it must build up a look rate. Behind a tree, or with the
 * camera turned away, it must not count as seen and its look rate must stay at zero.
 */
using UnityEngine;
using Xunit;

namespace Hufsa.Tests
{
    public class SightTests
    {
        /// <summary>
        /// Places a Watcher the given distance ahead, aims the camera 2.5 m above its base and runs
        /// 0.5 s so the sight values can update.
        /// </summary>
        private static HufsaEntity WatcherAhead(Player me, float metres)
        {
            HufsaEntity watcher = World.Place(hunter: false, me.transform.position + Vector3.forward * metres);
            StandInWorld.AimCamera(watcher.transform.position + Vector3.up * 2.5f);
            World.Run(0.5f);
            return watcher;
        }

        [Fact]
        public void AWatcherInTheOpenIsSeenAndStaredAt()
        {
            Player me = World.Fresh();
            HufsaEntity watcher = WatcherAhead(me, 45f);
            Assert.True(watcher.SightVisible > 0.9f);
            Assert.True(watcher.SightFace > 0.9f);
            Assert.True(watcher.LookRate > 0f);
        }

        [Fact]
        public void ATreeOrTheCameraTurnedAwayHidesIt()
        {
            World.Fresh();
            Player me = Player.m_localPlayer;
            Vector3 tree = Object.FindObjectsOfType<TreeBase>()[0].transform.position;
            // 1.2 m behind the tree along the same line the Watcher is placed on, so the trunk
            // stands between the camera and the Watcher.
            me.transform.position = tree - Vector3.forward * 1.2f;
            World.Run(0.2f);
            HufsaEntity watcher = WatcherAhead(me, 45f);
            Assert.True(watcher.SightVisible < 0.5f);
            Assert.Equal(0f, watcher.LookRate);

            me.transform.position = tree + Vector3.right * 30f;
            // The camera is aimed 50 m behind the player, away from the Watcher, which must drive
            // visibility to exactly 0 and not just lower it.
            StandInWorld.AimCamera(me.transform.position - Vector3.forward * 50f + Vector3.up * 2f);
            World.Run(0.5f);
            Assert.Equal(0f, watcher.SightVisible);
            Assert.Equal(0f, watcher.LookRate);
        }
    }
}
