/*
 * Checks how Hufsa looks and sounds. A Watcher's body-following glow is read from its vertex
 * alphas: it must be strongest at the outline, vanish when WatcherGlow is 0 and weaken in fog. A
 * moving Hunter must play sound, deform its body mesh, leave frost decals and sway nearby trees,
 * and it must leave a puff when it vanishes.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Hufsa.Tests
{
    public class LooksTests
    {
        /// <summary>
        /// Runs 0.1 s so the glow can update, then returns the alpha of every vertex colour on the
        /// glow hull that follows the body.
        /// </summary>
        private static byte[] GlowAlphas(HufsaEntity watcher)
        {
            World.Run(0.1f);
            var hull = watcher.GetComponentsInChildren<SilhouetteGlow>().Single(g => g.FollowsBody);
            return hull.GetComponent<MeshFilter>().mesh.colors32.Select(c => c.a).ToArray();
        }

        [Fact]
        public void SilhouetteGlowKeepsToTheOutlineAndFadesInFog()
        {
            Player me = World.Fresh();
            HufsaEntity watcher = World.Place(hunter: false, me.transform.position + Vector3.forward * 40f);
            watcher.MarkDebug(600f); // keeps it standing while we look
            StandInWorld.AimCamera(watcher.transform.position + Vector3.up * 2f);

            var hull = watcher.GetComponentsInChildren<SilhouetteGlow>().Single(g => g.FollowsBody);
            Mesh mesh = hull.GetComponent<MeshFilter>().mesh;
            Vector3 toCamera = (Camera.main.transform.position - hull.transform.position).normalized;
            // Picks the vertex whose world-space normal points most directly at the camera, the
            // point of the hull that should glow least.
            int facing = Enumerable.Range(0, mesh.vertexCount)
                .OrderByDescending(i => Vector3.Dot(hull.transform.TransformDirection(mesh.normals[i]), toCamera)).First();
            byte[] clear = GlowAlphas(watcher);
            Assert.True(clear.Max() > 0);
            // The glow is kept to the outline: the vertex facing the camera must have under a
            // quarter of the brightest alpha.
            Assert.True(clear[facing] < clear.Max() / 4);

            try
            {
                HufsaConfig.WatcherGlow.Value = 0f;
                Assert.All(GlowAlphas(watcher), a => Assert.Equal(0, a));
            }
            finally { HufsaConfig.WatcherGlow.Value = (float)HufsaConfig.WatcherGlow.DefaultValue; }

            StandInWorld.SetEnvironment("Misty");
            World.Run(5f);
            // After 5 s in the Misty environment, the brightest alpha must drop below half of its
            // clear-weather value.
            Assert.True(GlowAlphas(watcher).Max() < clear.Max() / 2);
        }

        [Fact]
        public void AMovingHunterIsHeardFrostsTheWoodsSwaysAndLeavesATrail()
        {
            Player me = World.Fresh();
            me.transform.position = new Vector3(0f, 34f, -5f);
            // The Hunter starts 50 m ahead of the raised player. The loop runs 20 steps of 0.1 s
            // and counts the steps as heard if any of its AudioSources plays during any step.
            HufsaEntity hunter = World.Place(hunter: true, new Vector3(0f, 0f, 45f));
            Transform body = hunter.transform.Find("HufsaVisual/Body");
            Vector3[] rest = body.GetComponent<MeshFilter>().mesh.vertices;
            bool stepsHeard = false;
            for (int i = 0; i < 20; i++)
            {
                World.Run(0.1f);
                stepsHeard |= hunter.GetComponents<AudioSource>().Any(a => a.isPlaying);
            }
            Assert.True(stepsHeard);

            Assert.True(hunter.HasMoved);
            // The body mesh's vertices must differ from the ones read at rest, so the mesh has
            // been deformed rather than only moved.
            Assert.NotEqual(rest, body.GetComponent<MeshFilter>().mesh.vertices);
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "HufsaFrostDecal");
            Renderer leaves = Object.FindObjectsOfType<TreeBase>().SelectMany(t => t.GetComponentsInChildren<Renderer>()).First();
            // A property block on the first tree renderer found is taken as the sign that the
            // trees sway.
            Assert.True(leaves.HasPropertyBlock());

            hunter.Vanish();
            World.Run(0.2f);
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "HufsaVanishPuff");
        }
    }
}
