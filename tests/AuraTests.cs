/*
 * Checks the Hunter's chill aura on the local player. A free walk of one second gives a baseline
 * distance. A Hunter held still 5 m away must then add the chill effect, drain stamina and cut the
 * same walk below 80 % of the baseline. Once the Hunter is destroyed and 3 s pass, the effect must
 * be gone and the walk must match the baseline to one decimal place.
 */
using UnityEngine;
using Xunit;

namespace Hufsa.Tests
{
    public class AuraTests
    {
        /// <summary>
        /// Returns the straight-line distance covered while moving for the given seconds, plus 0.2
        /// s of coasting after the direction is cleared, so every measurement ends the same way.
        /// </summary>
        private static float Walk(Player me, Vector3 dir, float seconds)
        {
            Vector3 from = me.transform.position;
            me.SetMoveDir(dir);
            World.Run(seconds);
            me.SetMoveDir(Vector3.zero);
            World.Run(0.2f);
            return Vector3.Distance(from, me.transform.position);
        }

        [Fact]
        public void ChillSlowsDrainsAndRunsOut()
        {
            Player me = World.Fresh();
            float free = Walk(me, Vector3.right, 1f);
            me.UseStamina(50f);

            // A Hunter that stands still 5 m away.
            HufsaEntity hunter = World.Place(hunter: true, me.transform.position + Vector3.forward * 5f);
            // Disabling the behaviour keeps the Hunter in place, so only its distance and the time
            // spent near it shape the result.
            hunter.GetComponent<HunterBehaviour>().enabled = false;
            World.Run(1f);
            float stamina = me.GetStamina();
            World.Run(1f);
            Assert.NotNull(me.GetSEMan().GetStatusEffect(SE_HufsaChill.Hash));
            Assert.True(me.GetStamina() < stamina);
            Assert.True(Walk(me, Vector3.right, 1f) < free * 0.8f);

            Object.Destroy(hunter.gameObject);
            World.Run(3f);
            Assert.Null(me.GetSEMan().GetStatusEffect(SE_HufsaChill.Hash));
            // The precision argument rounds both distances to one decimal place before comparing,
            // so small frame-to-frame drift does not fail the check.
            Assert.Equal(free, Walk(me, Vector3.right, 1f), 1);
        }
    }
}
