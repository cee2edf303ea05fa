/*
 * Decides how much of a Watcher the local camera really sees. The fog range comes from the scene's
 * own fog settings; the screen region is the upper body (from the hem's top to the crown)
 * projected into the viewport. Measure casts rays from the camera to a grid of points over that
 * upper body and over the face, and writes the shares that nothing hides back onto the entity. A
 * Watcher is measured a few times a second, the body on one frame and the face on the next, and
 * the values hold in between. Leaves are triggers, so the canopy gets its own check. The probe
 * shot saves the next measurement as a tiny picture, one pixel per ray.
 */
using System.IO;
using UnityEngine;

namespace Hufsa
{
    /// <summary>
    /// Line of sight for the stare: rays from the camera, solid things and tree crowns in the way,
    /// the face counted only as far as it is turned toward you.
    /// </summary>
    internal static class HufsaSight
    {
        /// <summary>Heights on the body are stretched by this, as in BuildVisual.</summary>
        private const float Stretch = HufsaModel.Height;
        /// <summary>The upper body runs from the hem's top to the crown; the face from the grin to above the eyes.</summary>
        private const float FaceBottom = 1.82f, FaceTop = 2.34f;
        /// <summary>A full body-and-face measurement every this many seconds.</summary>
        private const float Interval = 0.2f;
        private const int BodyCols = 5, FaceCols = 4, FaceRows = 3;

        /// <summary>This build measures with rays; there is no GPU probe.</summary>
        public static bool UsesGpu => false;

        private static int solidMask = -1;
        private static readonly RaycastHit[] hits = new RaycastHit[64];
        /// <summary>The last body pass, kept for the probe shot: 1 seen, 0 blocked, -1 off screen.</summary>
        private static readonly sbyte[] bodyShot = new sbyte[8 * BodyCols];
        private static readonly sbyte[] faceShot = new sbyte[FaceRows * FaceCols];
        private static int bodyRows;
        private static HufsaEntity bodyOwner;
        private static bool dumpNext;
        private static int measures, rays, lastRays;
        private static float lastFacing, totalMs;
        private static readonly System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();

        /// <summary>For the test-mode readout: what the last measurements cost and found.</summary>
        public static string Stats => measures == 0 ? "sight: no measurement yet"
            : $"sight: {measures} measures, {rays} rays ({lastRays} last), turned {lastFacing:0%}, " +
              $"{(bodyOwner ? $"body {bodyOwner.SightVisible:0%} face {bodyOwner.SightFace:0%}, " : "")}{totalMs / measures:0.000} ms each";

        /// <summary>The next finished measurement is also saved as a picture.</summary>
        public static void DumpNextMeasurement() => dumpNext = true;

        /// <summary>
        /// How far a Watcher can be glimpsed through the scene's fog: where only SightFogContrast of
        /// its contrast is left. No fog, or a contrast of 0, puts no limit on it.
        /// </summary>
        public static float FogRange()
        {
            float c = HufsaConfig.SightFogContrast.Value;
            if (c <= 0f || !RenderSettings.fog) return float.MaxValue;
            // The fog factor is the share of the object's own colour left at a distance; solve it
            // for c. Example: exponential density 0.02 and c 0.35 give -ln(0.35)/0.02 ≈ 52 m.
            c = Mathf.Clamp(c, 0.001f, 0.999f);
            float density = RenderSettings.fogDensity;
            switch (RenderSettings.fogMode)
            {
                case FogMode.Linear:
                    float start = RenderSettings.fogStartDistance, end = RenderSettings.fogEndDistance;
                    return end <= start ? float.MaxValue : end - c * (end - start);
                case FogMode.Exponential:
                    return density <= 0f ? float.MaxValue : -Mathf.Log(c) / density;
                default:
                    return density <= 0f ? float.MaxValue : Mathf.Sqrt(-Mathf.Log(c)) / density;
            }
        }

        /// <summary>
        /// The upper body as a viewport rectangle; top and bottom are its world heights above the
        /// feet. False when any corner is behind the camera.
        /// </summary>
        public static bool ScreenRegion(Camera cam, Vector3 feet, float scale, out Rect region, out float top, out float bottom)
        {
            top = HufsaModel.Top * Stretch * scale;
            bottom = HufsaModel.HemTop * Stretch * scale;
            region = new Rect();
            // Widest at the bottom of the upper body, turned across the view.
            Vector3 side = Side(cam.transform.position, feet) * HufsaModel.RadiusAt(HufsaModel.HemTop) * scale;
            float xMin = float.MaxValue, xMax = float.MinValue, yMin = float.MaxValue, yMax = float.MinValue;
            foreach (float h in new[] { bottom, top })
                for (int k = -1; k <= 1; k += 2)
                {
                    Vector3 v = cam.WorldToViewportPoint(feet + Vector3.up * h + side * k);
                    if (v.z <= 0f) return false;
                    xMin = Mathf.Min(xMin, v.x); xMax = Mathf.Max(xMax, v.x);
                    yMin = Mathf.Min(yMin, v.y); yMax = Mathf.Max(yMax, v.y);
                }
            region = new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
            return true;
        }

        /// <summary>
        /// One half of a measurement per call, at most a few times a second: the body pass sets
        /// SightVisible, the face pass on the next call sets SightFace.
        /// </summary>
        internal static void Measure(HufsaEntity e, Transform visual, Camera cam, Rect r, float top, float bottom)
        {
            if (!e.SightPending && Time.time < e.SightNextAt) return;
            watch.Restart();
            Vector3 eye = cam.transform.position, feet = e.transform.position;
            int cast = 0;
            if (!e.SightPending)
            {
                // Body: a grid on the plane through its middle, across the view; more rows the
                // taller it stands on screen (one per ~6 px, 3 to 8).
                bodyRows = Mathf.Clamp(Mathf.RoundToInt(r.height * Screen.height / 6f), 3, 8);
                float scale = top / (HufsaModel.Top * Stretch);
                Vector3 side = Side(eye, feet);
                int seen = 0;
                for (int row = 0; row < bodyRows; row++)
                {
                    float h = Mathf.Lerp(bottom, top, (row + 0.5f) / bodyRows);
                    float half = HufsaModel.RadiusAt(h / (Stretch * scale)) * scale * 0.8f;
                    for (int col = 0; col < BodyCols; col++)
                    {
                        Vector3 p = feet + Vector3.up * h + side * (half * Mathf.Lerp(-1f, 1f, (col + 0.5f) / BodyCols));
                        sbyte s = Sample(e, cam, eye, p, ref cast);
                        bodyShot[row * BodyCols + col] = s;
                        if (s > 0) seen++;
                    }
                }
                e.SightVisible = seen / (float)(bodyRows * BodyCols);
                bodyOwner = e;
                e.SightPending = true;
            }
            else
            {
                // Face: points on its front surface, from the grin up past the eyes, counted as far
                // as the face is turned toward the camera.
                int seen = 0;
                for (int row = 0; row < FaceRows; row++)
                {
                    float y = Mathf.Lerp(FaceBottom, FaceTop, (row + 0.5f) / FaceRows);
                    float w = Mathf.Min(0.22f, HufsaModel.RadiusAt(y) * 0.7f);
                    for (int col = 0; col < FaceCols; col++)
                    {
                        float x = w * Mathf.Lerp(-1f, 1f, (col + 0.5f) / FaceCols);
                        Vector3 p = visual.TransformPoint(new Vector3(x, y * Stretch, HufsaModel.SurfaceZ(y, x) + 0.02f));
                        sbyte s = Sample(e, cam, eye, p, ref cast);
                        faceShot[row * FaceCols + col] = s;
                        if (s > 0) seen++;
                    }
                }
                Vector3 fwd = visual.forward, toEye = eye - visual.position;
                fwd.y = toEye.y = 0f;
                lastFacing = Mathf.Clamp01(Vector3.Dot(fwd.normalized, toEye.normalized));
                e.SightFace = seen / (float)(FaceRows * FaceCols) * lastFacing;
                e.SightPending = false;
                // A little jitter keeps several Watchers from measuring on the same frame.
                e.SightNextAt = Time.time + Interval * Random.Range(0.8f, 1.2f);
                if (dumpNext && bodyOwner == e) { dumpNext = false; Dump(); }
            }
            watch.Stop();
            measures++;
            rays += cast;
            lastRays = cast;
            totalMs += (float)watch.Elapsed.TotalMilliseconds;
        }

        /// <summary>1 when the point shows, 0 when something hides it, -1 when it is off screen.</summary>
        private static sbyte Sample(HufsaEntity e, Camera cam, Vector3 eye, Vector3 p, ref int cast)
        {
            Vector3 v = cam.WorldToViewportPoint(p);
            if (v.z <= 0f || v.x < 0f || v.x > 1f || v.y < 0f || v.y > 1f) return -1;
            if (solidMask < 0)
                solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            Vector3 d = p - eye;
            float len = d.magnitude;
            if (len < 0.1f) return 1;
            cast++;
            int n = Physics.RaycastNonAlloc(eye, d / len, hits, len - 0.05f, solidMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                // Its own parts never hide it, should it ever carry a collider.
                var c = hits[i].collider;
                if (c && !c.transform.IsChildOf(e.transform)) return 0;
            }
            cast++;
            return CanopyBlocks(eye, p) ? (sbyte)0 : (sbyte)1;
        }

        /// <summary>
        /// True when a tree's crown stands on the line. Leaves are trigger colliders under a
        /// TreeBase: they block sight, not movement, so only those count here.
        /// </summary>
        public static bool CanopyBlocks(Vector3 eye, Vector3 point)
        {
            Vector3 d = point - eye;
            float len = d.magnitude;
            if (len < 0.1f) return false;
            int n = Physics.RaycastNonAlloc(eye, d / len, hits, len, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var c = hits[i].collider;
                if (c && c.isTrigger && c.GetComponentInParent<TreeBase>()) return true;
            }
            return false;
        }

        /// <summary>Horizontal, across the line from the eye to the feet.</summary>
        private static Vector3 Side(Vector3 eye, Vector3 feet)
        {
            Vector3 to = feet - eye;
            to.y = 0f;
            return to.sqrMagnitude < 0.0001f ? Vector3.right : Vector3.Cross(Vector3.up, to.normalized);
        }

        /// <summary>
        /// The last measurement as a picture: body grid below, face grid on top, light where the ray
        /// reached it, dark where it was blocked, black off screen, clear between.
        /// </summary>
        private static void Dump()
        {
            int w = Mathf.Max(BodyCols, FaceCols), h = bodyRows + 1 + FaceRows;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) tex.SetPixel(x, y, new Color(0f, 0f, 0f, 0f));
            for (int i = 0; i < bodyRows * BodyCols; i++) tex.SetPixel(i % BodyCols, i / BodyCols, Shade(bodyShot[i]));
            for (int i = 0; i < FaceRows * FaceCols; i++) tex.SetPixel(i % FaceCols, bodyRows + 1 + i / FaceCols, Shade(faceShot[i]));
            tex.Apply();
            string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "hufsa_probe_scene", "alone.png");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, tex.EncodeToPNG());
            Object.Destroy(tex);
            HufsaPlugin.Log.LogInfo("Sight probe shot saved: " + path);
        }

        private static Color Shade(sbyte s) => s > 0 ? new Color(0.92f, 0.95f, 1f) : s == 0 ? new Color(0.2f, 0.2f, 0.25f) : Color.black;
    }
}
