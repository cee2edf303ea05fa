/*
 * Paints the faint glow along Hufsa's outline onto one glow hull. The hulls are built slightly
 * outside the surface with every vertex colour at zero; each LateUpdate this writes a pale frost
 * colour whose alpha is strongest where the hull turns edge-on to the camera and fades toward
 * the parts facing it, scaled by the Watcher's or Hunter's glow setting, the weather, the
 * entity's fade, Visibility and the per-vertex VertexFade. The body hull follows the swaying
 * hem; the arm hulls take their shape from HufsaArms through SetShape.
 */
using UnityEngine;

namespace Hufsa
{
    /// <summary>
    /// Rim glow on one hull (the body's, or an arm's). Works on the MeshFilter's own mesh
    /// instance, created on first use and destroyed with the component.
    /// </summary>
    internal class SilhouetteGlow : MonoBehaviour
    {
        /// <summary>How far the hull sits outside the surface, as HufsaModel's shell builders place it.</summary>
        private const float Thickness = 0.025f;
        /// <summary>The glow's tint. The sprite material multiplies it by alpha, which carries the strength.</summary>
        private static readonly Color32 Frost = new Color32(200, 225, 255, 0);

        /// <summary>True for the body hull, which follows the hem; false on the arm hulls.</summary>
        public bool FollowsBody = true;
        /// <summary>Per-vertex weights (ArmRig.GlowFade); null means every vertex counts fully.</summary>
        public float[] VertexFade;
        /// <summary>0 to 1. The arms set it from the face reveal; the body stays at 1.</summary>
        public float Visibility = 1f;

        private HufsaEntity entity;
        private Mesh mesh;
        private Vector3[] verts, normals;
        private Color32[] colors;
        /// <summary>The body hull is showing a moved hem and must be put back once it settles.</summary>
        private bool following;
        /// <summary>The last write left every colour at zero, so it need not be repeated.</summary>
        private bool dark;

        private bool Ready()
        {
            if (mesh) return true;
            MeshFilter filter = GetComponent<MeshFilter>();
            if (!filter || !filter.sharedMesh) return false;
            entity = GetComponentInParent<HufsaEntity>();
            // Reading filter.mesh gives this hull its own instance, which OnDestroy frees.
            mesh = filter.mesh;
            mesh.MarkDynamic();
            verts = mesh.vertices;
            normals = mesh.normals;
            colors = new Color32[verts.Length];
            return true;
        }

        private void OnDestroy()
        {
            if (mesh) Destroy(mesh);
        }

        /// <summary>
        /// The arm was re-blended: the hull takes the new surface, pushed out along its normals.
        /// The arrays are copied, since HufsaArms reuses them.
        /// </summary>
        public void SetShape(Vector3[] vertices, Vector3[] normals)
        {
            if (!Ready() || vertices.Length != verts.Length || normals.Length != verts.Length) return;
            for (int i = 0; i < verts.Length; i++)
            {
                verts[i] = vertices[i] + normals[i] * Thickness;
                this.normals[i] = normals[i];
            }
            mesh.vertices = verts;
            mesh.normals = this.normals;
            mesh.RecalculateBounds();
        }

        private void LateUpdate()
        {
            if (!Ready()) return;
            if (FollowsBody) FollowBody();

            Camera cam = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            float strength = (entity && entity.IsHunter ? HufsaConfig.HunterGlow.Value : HufsaConfig.WatcherGlow.Value)
                * HufsaAuraManager.GlowWeatherFactor * (entity ? entity.GlowAlpha : 1f) * Visibility;
            if (!cam || strength <= 0.002f)
            {
                if (dark) return;
                System.Array.Clear(colors, 0, colors.Length);
                mesh.colors32 = colors;
                dark = true;
                return;
            }

            // Worked in the hull's own space; the visual is scaled evenly, so the angles hold.
            Vector3 eye = transform.InverseTransformPoint(cam.transform.position);
            for (int i = 0; i < verts.Length; i++)
            {
                // 0 facing the camera, 1 edge-on; squared, so the glow keeps to the outline.
                float rim = 1f - Mathf.Abs(Vector3.Dot(normals[i], (eye - verts[i]).normalized));
                float fade = VertexFade != null && i < VertexFade.Length ? VertexFade[i] : 1f;
                float a = Mathf.Clamp01(strength * rim * rim * fade);
                colors[i] = new Color32(Frost.r, Frost.g, Frost.b, (byte)(a * 255f + 0.5f));
            }
            mesh.colors32 = colors;
            dark = false;
        }

        /// <summary>
        /// While the hem moves (or sits conformed to a slope) the hull follows the body's
        /// vertices, pushed out along the rest normals as BuildGlowShellMesh does; once the
        /// entity reports none it returns to the shell as built.
        /// </summary>
        private void FollowBody()
        {
            Vector3[] body = entity ? entity.MovingBodyVertices : null;
            bool moving = body != null;
            if (!moving && !following) return;
            following = moving;
            if (!moving) body = HufsaModel.BodyRest;
            Vector3[] push = HufsaModel.BodyNormals;
            if (body == null || push == null || body.Length != verts.Length || push.Length != verts.Length) return;
            for (int i = 0; i < verts.Length; i++) verts[i] = body[i] + push[i] * Thickness;
            mesh.vertices = verts;
            if (moving)
            {
                // The swung hem shows new faces to the camera, so the rim follows them too.
                mesh.RecalculateNormals();
                normals = mesh.normals;
            }
            else
            {
                normals = (Vector3[])push.Clone();
                mesh.normals = normals;
            }
            mesh.RecalculateBounds();
        }
    }
}
