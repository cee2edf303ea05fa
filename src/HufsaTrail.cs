/*
 * Lays a frost trail behind a moving creature by measuring its horizontal movement each frame and
 * adding it to two distance counters. When the patch counter passes a random spacing, a jittered
 * patch is placed just ahead. When the foot counter passes about two footprint lengths, a
 * footprint goes down on alternating sides unless the ground is under water.
 */
using UnityEngine;

namespace Hufsa
{
    /// <summary>
    /// A long, irregular dark mark, wide enough to count as a path.  Patches are laid out
    /// as the Hufsa moves, along its heading and jittered to either side, each one dark-blue
    /// frost that fades over the trail lifetime, with alternating footprints between them.
    /// </summary>
    internal class HufsaTrail : MonoBehaviour
    {
        private HufsaEntity entity;
        private Vector3 lastPos;
        private float sincePatch;
        private float nextPatch;
        private int footSide = 1;           // which foot comes next
        private float sinceFoot;            // ground covered since the last footprint

        private void Awake()
        {
            // Needs a HufsaEntity on the same object; Update reads its Vanishing flag and
            // FrostFactor.
            entity = GetComponent<HufsaEntity>();
            lastPos = transform.position;
        }

        private void Update()
        {
            var pos = transform.position;
            var delta = pos - lastPos;
            lastPos = pos;
            delta.y = 0f;
            float moved = delta.magnitude;
            // A move over 3 m in one frame leaves no mark; lastPos is already updated, so the next
            // frame measures from the new spot.
            if (!HufsaConfig.TrailEnabled.Value || entity.Vanishing || moved <= 0f || moved > 3f) return;

            sincePatch += moved;
            sinceFoot += moved;
            var forward = delta / moved;
            // Perpendicular to forward on the ground: forward (0,0,1) gives right (1,0,0).
            var right = new Vector3(forward.z, 0f, -forward.x);

            // Patches: scattered a little to either side of the line walked, just ahead.
            if (sincePatch >= nextPatch)
            {
                float wide = HufsaModel.RadiusAt(0.05f) * 2f;
                // Two randoms minus one give a value in -1..1 that clusters at 0, so patches stay
                // near the line, within 20% of the width.
                float bias = (Random.value + Random.value - 1f) * wide * 0.2f;
                var p = pos + forward * (0.8f + Random.value * 0.8f) + right * bias;
                float size = wide * (0.65f + Random.value * 0.4f);
                FrostDecals.Instance?.PlacePatch(p, size, Random.value * 360f, entity.FrostFactor);
                sincePatch = 0f;
                // The next patch comes after 0.7 to 1.3 m of ground.
                nextPatch = 0.7f + Random.value * 0.6f;
            }

            // Footprints, alternating feet, none over water.
            float footLen = HufsaConfig.FootprintSize.Value;
            // A footprint size of 0.5 gives a print every 0.95 m. Over water the counter keeps
            // growing, so a print comes as soon as the creature reaches dry ground.
            if (sinceFoot >= footLen * 1.9f && !FrostDecals.OverWater(pos))
            {
                // Each print sits 0.34 m to its side and 0.4 m behind, and is turned 11 degrees
                // toward its own side.
                var p = pos + right * footSide * 0.34f - forward * 0.4f;
                float yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg + footSide * 11f;
                FrostDecals.Instance?.PlaceFootprint(p, footLen, yaw, footSide < 0);
                footSide = -footSide;
                sinceFoot = 0f;
            }
        }
    }
}
