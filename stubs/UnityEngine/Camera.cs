// Stand-in for Unity's Camera (a real perspective projection from the camera's transform, field
// of view and aspect; Camera.main is the first enabled camera tagged "MainCamera")
// and Screen (size settable, 1920x1080 to start with). Nothing is rendered.

namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class Camera : Behaviour
    {
        [SerializeField] private float m_FieldOfView = 60f;
        [SerializeField] private bool m_Orthographic;
        [SerializeField] private float m_OrthographicSize = 5f;
        private float m_Aspect = -1f;   // below zero: follows the screen

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera cam in Object.FindObjectsOfType<Camera>())
                {
                    if (cam != null && cam.isActiveAndEnabled && cam.CompareTag("MainCamera")) return cam;
                }
                return null;
            }
        }

        /// <summary>Vertical field of view in degrees.</summary>
        public float fieldOfView
        {
            get { return m_FieldOfView; }
            set { m_FieldOfView = Mathf.Clamp(value, 1e-5f, 179f); }
        }

        /// <summary>Width over height; follows the screen until set.</summary>
        public float aspect
        {
            get { return m_Aspect > 0f ? m_Aspect : (float)pixelWidth / Mathf.Max(1, pixelHeight); }
            set { m_Aspect = value; }
        }

        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        // Half extents of the view at distance 1 (perspective) or the half size (orthographic).
        private void HalfExtents(out float halfW, out float halfH)
        {
            halfH = m_Orthographic ? m_OrthographicSize : Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
            halfW = halfH * aspect;
        }

        /// <summary>
        /// Viewport position of a world point: x, y in 0..1 across the view (0, 0 bottom left), z the
        /// distance in front of the camera along its forward axis (negative behind it).
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            HalfExtents(out float halfW, out float halfH);
            float z = local.z;
            float w = m_Orthographic ? 1f : (Mathf.Abs(z) < 1e-7f ? (z < 0f ? -1e-7f : 1e-7f) : z);
            float nx = local.x / (w * halfW);
            float ny = local.y / (w * halfH);
            return new Vector3(nx * 0.5f + 0.5f, ny * 0.5f + 0.5f, z);
        }
    }
}
