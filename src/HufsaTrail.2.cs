using UnityEngine;

namespace Hufsa
{
    /// Presence decals: frost patches under the body and spoor printed off to the side.
    internal class HufsaTrail : MonoBehaviour
    {
        private HufsaEntity entity;
        private Vector3 lastPos;

        /// footprints alternate sides so a straight path still reads as a gait
        private float sincePatch;
        private float nextPatch;
        private int footSide = 1;
        private float sinceFoot;

        private void Awake()
        {
            entity = GetComponent<HufsaEntity>();
            lastPos = transform.position;
        }

        private void Update()
        {
            Vector3 pos = transform.position;
            Vector3 step = pos - lastPos;
            lastPos = pos;
            step.y = 0f;
            float dist = step.magnitude;

            if (!HufsaConfig.TrailEnabled.Value || entity.Vanishing || dist <= 0f || dist > 3f) return;

            sincePatch += dist;
            sinceFoot += dist;

            Vector3 fwd = step / dist;
            Vector3 right = new Vector3(fwd.z, 0f, -fwd.x);

            // frost under the body, drifting slightly to one side and never in a perfect line
            if (sincePatch >= nextPatch)
            {
                float body = HufsaModel.RadiusAt(0.05f) * 2f;
                float skew = (Random.value + Random.value - 1f) * body * 0.2f;
                Vector3 at = pos + fwd * (0.8f + Random.value * 0.8f) + right * skew;
                float size = body * (0.65f + Random.value * 0.4f);
                FrostDecals.Instance?.PlacePatch(at, size, Random.value * 360f, entity.FrostFactor);
                sincePatch = 0f;
                nextPatch = 0.7f + Random.value * 0.6f;
            }

            // spoor, alternating, set down beside the path
            float fp = HufsaConfig.FootprintSize.Value;
            if (sinceFoot >= fp * 1.9f && !FrostDecals.OverWater(pos))
            {
                Vector3 at = pos + right * (footSide * 0.34f) - fwd * 0.4f;
                float rot = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg + footSide * 11f;
                FrostDecals.Instance?.PlaceFootprint(at, fp, rot, footSide < 0);
                footSide = -footSide;
                sinceFoot = 0f;
            }
        }
    }
}
