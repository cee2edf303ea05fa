/*
 * Builds a cloaked figure as Unity meshes and textures: a body lathed from two traced outline
 * tables, a half-round nose, two curled sleeves with a shared finger mesh, glow shells pushed out
 * along normals, and three generated textures. BuildBodyMesh must run first, because it fills the
 * static per-vertex arrays (rest positions, heights, angles, column indices, lean centres,
 * normals, triangles) that BuildGlowShellMesh, AnimateHem and ConformToGround read by the same
 * vertex index. A caller hands AnimateHem a work array with one entry per body vertex, which it
 * rewrites from rest, and then ConformToGround, which adds ground offsets on top, so that order
 * matters. BuildArms needs only the trace lookups, and it stores raised and rest vertex sets of
 * identical layout in Arms, with finger placements that all use one FingerMesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hufsa
{
    // -----------------------------------------------------------------------
    // The figure's body, nose and arms, built procedurally from traced outlines, and the
    // textures that dress them.  The outlines are tables of breadth by height fraction
    // (f in [0, 1]) and are rebuilt as three-dimensional meshes.
    // -----------------------------------------------------------------------
    internal static class HufsaModel
    {
        // -------------------------------------------------------------------
        // measurements
        // -------------------------------------------------------------------
        public const float Height = 1.15f;
        /// <summary>
        /// Width scales the front and side breadths in RadiusAt and DepthRadiusAt, but not the
        /// lean, which LeanAt scales by TraceScale alone.
        /// </summary>
        public const float Width  = 1.0f;
        public const float Depth  = 1.0f;
        /// <summary>
        /// At the top the squared fraction is 1, so the whole -0.06 applies; at half height only a
        /// quarter of it does.
        /// </summary>
        public const float ExtraLean = -0.06f; // (yBase/Top)^2 * this is added to the traced lean
        /// <summary>
        /// Each hem ring's breadth and depth are scaled by 1 ± 0.035 at the ground, fading linearly
        /// to no change at yBase 0.5.
        /// </summary>
        public const float HemWave = 0.035f; // sinusoidal hem with seven undulations
        public const float EyeSize        = 1.18f;
        public const float EyeSpacing     = 0.125f;
        public const float EyeHeight      = 2.23f;
        public const float PupilSize      = 0.64f;
        public const float PupilLook      = 0f;
        public const float NoseLength     = 0.38f;
        public const float NoseWidth      = 0.65f;
        public const float NoseTop        = 0.21f;
        public const float NoseTall       = 0.31f;
        public const float NoseFlare      = 1.9f;      // >1 fills in quickly below the top
        public const float NoseHeight     = 2.11f;
        public const float NoseTilt       = 2.5f;
        public const float NoseShade      = 0.15f;     // how much darker it is than the mask
        public const float ToothSize    = 1.27f;
        public const float GrinWidth    = 30f;         // half-angle of the widest grin, degrees off front
        public const float GrinHeight   = 1.88f;
        public const float GrinCurve    = 0.005f;
        public const int Teeth = 9;
        /// <summary>
        /// Top is the height range in yBase units: a trace fraction f maps to yBase = f * Top, and
        /// the mesh places it at yBase * Height, so the summit sits at 2.45 * 1.15 ≈ 2.82.
        /// </summary>
        public const float Top          = 2.45f;
        /// <summary>
        /// Compared with yBase, not with model y; AnimateHem returns every vertex at or above it to
        /// its rest position.
        /// </summary>
        public const float HemTop       = 1.3f;       // the hem moves up to here;
        /// <summary>
        /// Also a yBase value; ConformToGround skips rings at or above it and weights the rest by
        /// (1 - yBase / GroundTop)².
        /// </summary>
        public const float GroundTop    = 0.6f;       // below this the hem also conforms to the ground;
        /// <summary>
        /// The body mesh holds Segments + 1 columns per ring because the seam column is repeated,
        /// so ConformToGround's groundOffset, indexed by column, needs Segments + 1 entries.
        /// </summary>
        public const int Segments       = 48;

        // the traces: height fraction (yBase / Top), then breadth; SideTrace also holds the lean.
        // Breadths and lean are scaled by TraceScale.
        private const float TraceScale = 2.82f; // realised breadth = table value * TraceScale * Width

        /// <summary>
        /// These static arrays are filled by BuildBodyMesh in vertex order, ring by ring with
        /// Segments + 1 entries each; the animation helpers index all of them with one index, so
        /// they must come from the same build.
        /// </summary>
        public static Vector3[] BodyRest;
        public static float[] VertexHeight;
        public static float[] VertexAngle;
        /// <summary>
        /// The lean z of the vertex's ring, the point on the centre line that AnimateHem scales z
        /// about.
        /// </summary>
        public static float[] VertexCentre;
        /// <summary>
        /// Column number from 0 to Segments, used to look up groundOffset; columns 0 and Segments
        /// share a position.
        /// </summary>
        public static int[] VertexAngleIndex;
        public static Vector3[] BodyNormals;
        /// <summary>
        /// Kept so the glow shell can reuse the body's triangle list unchanged.
        /// </summary>
        private static int[] BodyTriangles;

        /// <summary>
        /// Half-width at height yBase, looked up at fraction yBase / Top. Example: yBase 0 gives
        /// 0.47 * 2.82 ≈ 1.33, and yBase = Top gives 0; any yBase outside 0..Top falls through
        /// Interp to the last row, also 0.
        /// </summary>
        public static float RadiusAt(float yBase) { return Interp(FrontTrace, yBase / Top, 1) * TraceScale * Width; }

        // The profile breadth from the side trace.
        public static float DepthRadiusAt(float yBase) { return Interp(SideTrace, yBase / Top, 1) * TraceScale * Width; }

        // The traced lean plus ExtraLean times the squared height fraction.
        public static float LeanAt(float yBase)
        {
            // At the top the traced lean 0.25 * 2.82 = 0.705 plus -0.06 gives 0.645; at the ground
            // it is 0.002 * 2.82 ≈ 0.006, all towards +z.
            return Interp(SideTrace, yBase / Top, 2) * TraceScale + ExtraLean * (yBase / Top) * (yBase / Top);
        }

        // The front surface's z at height yBase and sideways offset x, on the elliptical
        // cross-section plus the lean.
        public static float SurfaceZ(float yBase, float x = 0f)
        {
            // a is x as a fraction of the half-width; at zero breadth it is set to 1 so the
            // square-root term vanishes and only the lean remains, and the Max likewise gives 0
            // for any |x| beyond the half-width.
            float w = RadiusAt(yBase), d = DepthRadiusAt(yBase), a = w > 0f ? x / w : 1f;
            return d * Mathf.Sqrt(Mathf.Max(1f - a * a, 0f)) + LeanAt(yBase);
        }

        /// <summary>
        /// Lathes the two traces into a tube with one elliptical ring per sample, half-width
        /// RadiusAt and half-depth DepthRadiusAt, shifted forward by LeanAt, then stitches
        /// neighbouring rings into quads and stores the per-vertex data and normals the shell and
        /// hem code rely on.
        /// </summary>
        public static Mesh BuildBodyMesh()
        {
            // Every height fraction from either trace becomes a ring, so both outlines are sampled
            // exactly at their own points; the SortedSet keeps them ascending and drops repeats
            // such as 0 and 1, which both tables contain.
            var profile = new SortedSet<float>();
            for (int i = 0; i < FrontTrace.GetLength(0); i++) profile.Add(FrontTrace[i, 0]);
            for (int i = 0; i < SideTrace.GetLength(0); i++) profile.Add(SideTrace[i, 0]);
            List<float> rings = new List<float>(profile);
            // Column Segments lands at angle 2π, the spot of column 0, so the seam gets its own
            // vertices with u = 1 instead of wrapping back to 0.
            int columns = Segments + 1;
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> indices = new List<int>();
            List<float> heights = new List<float>(), angles = new List<float>(), centres = new List<float>();

            for (int row = 0; row < rings.Count; row++)
            {
                float yBase = rings[row] * Top;
                float breadth = RadiusAt(yBase), depth = DepthRadiusAt(yBase), leanZ = LeanAt(yBase);
                for (int col = 0; col <= Segments; col++)
                {
                    // Angle 0 faces +z (x = 0, z = depth) and angle π/2 faces +x; x follows the
                    // breadth and z the depth, giving an ellipse.
                    float angle = (float)col / Segments * Mathf.PI * 2f;
                    float x = Mathf.Sin(angle) * breadth;
                    float z = Mathf.Cos(angle) * depth;
                    // 0.5 is in yBase units, about a fifth of the way up (0.5 / 2.45 ≈ 0.20).
                    if (yBase < 0.5f)
                    {
                        // Seven low-amplitude undulations near the hem.
                        float wave = 1f + HemWave * Mathf.Sin(angle * 7f + row) * (1f - yBase / 0.5f);
                        // At yBase 0 on a sine peak the ring grows by 3.5%; adding row staggers
                        // the undulations from ring to ring, and because sin(7 · 2π + row) equals
                        // sin(row) the two seam columns still match.
                        x *= wave;
                        z *= wave;
                    }
                    // Only y is stretched by Height; the lean is added after the wave so the wave
                    // scales the offset from the ring's centre and not the lean.
                    verts.Add(new Vector3(x, yBase * Height, z + leanZ));
                    // v runs by ring index rather than by height, so the uneven spacing of the
                    // trace samples stretches the texture unevenly up the body.
                    uvs.Add(new Vector2((float)col / Segments, (float)row / (rings.Count - 1)));
                    // Stores yBase, not scaled y, since AnimateHem and ConformToGround compare it
                    // with HemTop and GroundTop in those units.
                    heights.Add(yBase);
                    indices.Add(col);
                    angles.Add(angle);
                    centres.Add(leanZ);
                }
            }

            List<int> tris = new List<int>();
            for (int row = 0; row < rings.Count - 1; row++)
            {
                for (int col = 0; col < Segments; col++)
                {
                    // A vertex's index is row * columns + col, so a and b are neighbours on one
                    // ring and c and d the same columns on the ring above; each quad becomes two
                    // triangles sharing the b–c edge.
                    int a = row * columns + col, b = a + 1, c = a + columns, d = c + 1;
                    tris.Add(a); tris.Add(b); tris.Add(c);
                    tris.Add(b); tris.Add(d); tris.Add(c);
                }
            }

            // Stored before returning so the glow shell and hem functions can work from arrays
            // without reading the mesh back.
            BodyRest = verts.ToArray();
            VertexAngleIndex = indices.ToArray();
            VertexHeight = heights.ToArray();
            VertexAngle = angles.ToArray();
            VertexCentre = centres.ToArray();
            Mesh mesh = new Mesh { name = "HufsaBody" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Taken after RecalculateNormals, so these are the lit normals the glow shell offsets
            // along.
            BodyNormals = mesh.normals;
            BodyTriangles = tris.ToArray();
            return mesh;
        }

        // One thin overlay, drawn on top of the body for the glow.
        public static Mesh BuildGlowShellMesh()
        {
            // Reads BodyRest, BodyNormals and BodyTriangles, so BuildBodyMesh must have run; each
            // rest vertex moves 0.025 outward along its normal, and the shell shares the body's
            // triangles and normals.
            const float Thickness = 0.025f;
            Vector3[] verts = new Vector3[BodyRest.Length];
            for (int i = 0; i < verts.Length; i++) verts[i] = BodyRest[i] + BodyNormals[i] * Thickness;
            // colors32 is a fresh array of default Color32 values, so every vertex colour starts
            // at zero, alpha included.
            Mesh mesh = new Mesh
            {
                name = "HufsaGlowShell",
                vertices = verts,
                normals = BodyNormals,
                colors32 = new Color32[verts.Length],
                triangles = BodyTriangles,
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        // The hem only.  Everything from HemTop up keeps its rest position.
        public static void AnimateHem(Vector3[] work, float time, float amount)
        {
            // Loops over work and indexes the body arrays with the same index, so work must have
            // one entry per body vertex; each entry is rewritten on every call, either to rest or
            // to its animated position.
            for (int i = 0; i < work.Length; i++)
            {
                float yBase = VertexHeight[i];
                Vector3 r = BodyRest[i];
                // An amount at or below zero returns the whole hem to rest.
                if (yBase >= HemTop || amount <= 0f) { work[i] = r; continue; }

                // five folds travelling round the hem plus three slower ones; the folds
                // also lift the lowest edge.
                float weight = (1f - yBase / HemTop) * (1f - yBase / HemTop) * amount;
                float angle = VertexAngle[i], centre = VertexCentre[i];
                // weight is (1 - yBase / HemTop)² * amount: with amount 1 it is 1 at the ground,
                // 0.25 at yBase 0.65 and 0 at HemTop, so the motion fades into the still upper
                // body. The five folds advance towards larger angles as time grows, while the
                // slower three-lobed term moves the other way.
                float fold = Mathf.Sin(angle * 5f - time * 4.5f);
                // sway scales the distance from the ring's centre line; at yBase 0, amount 1, fold
                // 1 and the slow term 0, sway is 1.05.
                float sway = 1f + weight * (0.05f * fold + 0.025f * Mathf.Sin(angle * 3f + time * 2.7f));
                // Only positive fold crests lift the cloth, by up to 0.05 * weight, in full on
                // rings below yBase 0.05 and at 40% above; z is scaled about the lean centre, not
                // about 0, then pulled back by 0.12 * weight. In the example above the lowest
                // vertex rises 0.05 and moves 0.12 towards -z.
                work[i] = new Vector3(r.x * sway, r.y + 0.05f * weight * Mathf.Max(0f, fold) * (yBase < 0.05f ? 1f : 0.4f),
                    centre + (r.z - centre) * sway - 0.12f * weight);
            }
        }

        // Shifts the hem by the ground offset under each column, fading out up to GroundTop,
        // so the cloth follows slopes and steps.
        public static void ConformToGround(Vector3[] work, float[] groundOffset)
        {
            // Adds to work instead of replacing it, so it has to follow AnimateHem, which
            // overwrites every entry; groundOffset is indexed by column, one value per column
            // including the repeated seam.
            for (int i = 0; i < work.Length; i++)
            {
                float yBase = VertexHeight[i];
                if (yBase >= GroundTop) continue;
                // Example: at yBase 0 the full offset applies, at 0.3, half of GroundTop, a
                // quarter of it.
                float weight = 1f - yBase / GroundTop;
                work[i].y += groundOffset[VertexAngleIndex[i]] * weight * weight;
            }
        }

        // The nose: half a solid of revolution swept along its own length, thickest at its
        // base and narrowing towards the tip.
        public static Mesh BuildNoseMesh()
        {
            // profile along its length: breadth falls from NoseTop + 0.79 towards NoseTop
            List<Vector2> bow = new List<Vector2> { new Vector2(0f, 0f) };
            // The profile starts and ends on the axis, at (0, 0) and (0, 1), closing both ends;
            // between them 15 samples follow breadth = NoseTop + 0.79 * (1 - f)^NoseFlare, halved
            // into a radius. Example: f = 0 gives breadth 1.0, a radius of 0.5 trimmed to 0.46 and
            // set at 0.04, so the base edge is slightly chamfered; f = 1 gives radius 0.105 at the
            // tip.
            for (int i = 0; i <= 14; i++)
            {
                float f = i / 14f;
                float breadth = NoseTop + 0.79f * Mathf.Pow(1f - f, NoseFlare);
                bow.Add(new Vector2(0.5f * breadth * (i == 0 ? 0.92f : 1f), i == 0 ? 0.04f : f));
            }
            bow.Add(new Vector2(0f, 1f));

            // Borrows ArmSegments for the steps across the half circle; ring holds one extra
            // vertex so both edges get their own column.
            const int Seg = ArmSegments;
            int ring = Seg + 1;
            List<Vector3> verts = new List<Vector3>();
            for (int p = 0; p < bow.Count; p++)
            {
                for (int j = 0; j <= Seg; j++)
                {
                    // The angle spans only -π/2 to π/2, so x runs from -r to r and z = 2r
                    // cos(angle) is never negative: a half shell, open on its z = 0 side, twice as
                    // deep as wide, and centred on y by the - 0.5.
                    float angle = -Mathf.PI / 2f + (j / (float)Seg) * Mathf.PI;
                    float r = bow[p].x;
                    verts.Add(new Vector3(Mathf.Sin(angle) * r, bow[p].y - 0.5f, Mathf.Cos(angle) * r * 2f));
                }
            }
            List<int> tris = new List<int>();
            for (int p = 0; p < bow.Count - 1; p++)
            {
                for (int j = 0; j < Seg; j++)
                {
                    int a = p * ring + j, b = a + 1, c = a + ring, d = c + 1;
                    tris.Add(a); tris.Add(b); tris.Add(c);
                    tris.Add(b); tris.Add(d); tris.Add(c);
                }
            }

            // No UVs are set here, unlike the body and the lathed meshes.
            Mesh mesh = new Mesh { name = "HufsaNose" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Smoothstep: x's position between a and b, clamped to 0..1 and eased by t²(3 - 2t).
        /// Example: Smooth(0, 1, 0.25) = 0.0625 * 2.5 = 0.15625; x at or beyond b gives 1.
        /// </summary>
        public static float Smooth(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        // how far the sleeve curls forward at distance u along it
        private static float CurlOffset(ArmShape s, float u)
        {
            // Quadratic in the distance along: 0 at the shoulder, Curl * L at u = L; negative u,
            // on the stub behind the shoulder, clamps to 0 so that part stays straight.
            float t = Mathf.Max(0f, u / s.L);
            return s.Curl * s.L * t * t;
        }

        /// <summary>
        /// The derivative of CurlOffset in u, 2 * Curl * u / L, used to tilt the fingers to the
        /// sleeve's direction at the palm.
        /// </summary>
        private static float CurlSlope(ArmShape s, float u)
        {
            return 2f * s.Curl * Mathf.Max(0f, u / s.L);
        }

        // how far the sleeve bends towards her middle at distance u along it
        private static float InwardOffset(ArmShape s, float u)
        {
            // Same quadratic shape as the curl but in x; the -Side sign sends the -x arm (Side -1)
            // towards +x and the +x arm towards -x, both towards the centre line.
            float t = Mathf.Max(0f, u / s.L);
            return -s.Side * s.Inward * s.L * t * t;
        }

        /// <summary>
        /// Derivative of InwardOffset without its -Side sign; callers apply the side themselves.
        /// </summary>
        private static float InwardSlope(ArmShape s, float u)
        {
            return 2f * s.Inward * Mathf.Max(0f, u / s.L);
        }

        /// <summary>
        /// Places both sleeves and fills Arms: for each side it puts shoulder and wrist on the body
        /// surface, moves the line forward until it clears the body, builds raised and rest meshes
        /// along it, and records glow weights and finger placements. It reads the traces through
        /// SurfaceZ, LeanAt and RadiusAt, not the static body arrays, so it does not need
        /// BuildBodyMesh to have run.
        /// </summary>
        public static void BuildArms()
        {
            float scale = Height;
            // Cleared so each call builds a fresh finger mesh; the first arm builds it and the
            // second reuses it.
            FingerMesh = null;
            Arms = new ArmRig[2];
            for (int arm = 0; arm < 2; arm++)
            {
                // Arm 0 is on the -x side.
                float side = arm == 0 ? -1f : 1f;
                float shoulderY = ArmHeight, wristY = WristHeight;
                float shoulderX = ArmSpacing * side, wristX = WristSpacing * side;
                float thick = ArmThick;
                // ArmHeight and WristHeight are yBase values: y is scaled by Height, while
                // SurfaceZ takes the unscaled height; both points start on the front surface.
                Vector3 shoulder = new Vector3(shoulderX, shoulderY * scale, SurfaceZ(shoulderY, shoulderX));
                Vector3 wrist = new Vector3(wristX, wristY * scale, SurfaceZ(wristY, wristX));

                // push the line out until it clears the body between shoulder and wrist
                float clearance = 0f;
                // Samples the nine interior points t = 0.1 to 0.9 of the straight shoulder–wrist
                // line and keeps the largest distance by which the surface stands in front of it;
                // clearance starts at 0, so this step alone never moves the line back.
                for (int i = 1; i < 10; i++)
                {
                    float t = i / 10f;
                    float y = shoulderY + (wristY - shoulderY) * t;
                    float x = shoulderX + (wristX - shoulderX) * t;
                    clearance = Mathf.Max(clearance, SurfaceZ(y, x) - (shoulder.z + (wrist.z - shoulder.z) * t));
                }
                // Less thick * ArmSink (0.325 * 0.32 = 0.104): at its deepest point the line ends
                // up that far inside the surface, so the sleeve sinks into the body. Both ends
                // move alike, keeping the line's direction.
                float push = clearance - thick * ArmSink;
                shoulder.z += push;
                wrist.z += push;

                // Moves only the shoulder towards the lean-shifted centre axis in the x–z plane,
                // by thick * ShoulderSink ≈ 0.341; the line's direction and length are measured
                // afterwards and include this change.
                Vector2 inset = new Vector2(shoulder.x, shoulder.z - LeanAt(shoulderY)).normalized * (thick * ShoulderSink);
                shoulder.x -= inset.x;
                shoulder.z -= inset.y;

                Vector3 line = wrist - shoulder;
                float len = line.magnitude;
                // The meshes are built down local -y, so this rotation carries local -y onto the
                // shoulder-to-wrist direction.
                Quaternion axis = Quaternion.FromToRotation(Vector3.down, line / len);
                // With ArmThick 0.325: radius ≈ 0.315, cap ≈ 0.189, and the stub runs Bury = 0.15
                // * len + 0.195 behind the shoulder.
                float radius = thick * 0.97f;
                float capLen = radius * 0.6f;
                float full = len + capLen;
                ArmShape raised = new ArmShape
                {
                    R = radius, Len = len, CapLen = capLen, L = full, Curl = ArmCurl, Inward = ArmInward,
                    Side = side, Bury = 0.15f * len + thick * 0.6f,
                };
                // A struct copy, so changing rest.Inward leaves raised alone; the shapes differ
                // only in the inward bend (0.35 against 0.30) and give meshes with the same vertex
                // count and order.
                ArmShape rest = raised;
                rest.Inward = ArmInward + RestInward;

                ArmRig rig = new ArmRig { Side = side, Shoulder = shoulder, Axis = axis, Len = len };
                // rig.Mesh is the raised mesh itself; the rest mesh is kept only as vertex and
                // normal arrays and then destroyed.
                rig.Mesh = BuildArmMesh(raised);
                rig.RaisedVertices = rig.Mesh.vertices;
                rig.RaisedNormals = rig.Mesh.normals;
                Mesh restMesh = BuildArmMesh(rest);
                rig.RestVertices = restMesh.vertices;
                rig.RestNormals = restMesh.normals;
                UnityEngine.Object.Destroy(restMesh);

                rig.GlowFade = new float[rig.RaisedVertices.Length];
                for (int i = 0; i < rig.GlowFade.Length; i++)
                {
                    // along rises from 0 at 0.525 * len down the sleeve to 1 at 1.05 * len, just
                    // into the cap; the second factor keeps 25% on vertices whose local normal z
                    // is at or below -0.6 and reaches full strength from z 0.5, towards the curl.
                    float along = Smooth(ArmGlowBlend * len * 0.5f, ArmGlowBlend * len, -rig.RaisedVertices[i].y);
                    rig.GlowFade[i] = along * (0.25f + 0.75f * Smooth(-0.6f, 0.5f, rig.RaisedNormals[i].z));
                }

                float fingerLen = 0.304f;
                float tipR = 0.038f;
                // Example: 0.315 / 5 * 1.1 ≈ 0.069, above the 0.038 tip, so roots are wider than
                // tips; the Max keeps the root at least as wide as the tip.
                float rootR = Mathf.Max(tipR, radius / 5f * 1.1f);
                // Both arms use one thickness, so the first arm's numbers fit the second too.
                if (FingerMesh == null) FingerMesh = BuildFingerMesh(tipR, rootR, fingerLen, FingerCurl);

                // The palm point sits 20% of the way into the cap; tilt is the sleeve's forward
                // slope there, in degrees.
                float palm = len + capLen * 0.2f;
                float tilt = Mathf.Atan(CurlSlope(raised, palm)) * Mathf.Rad2Deg;
                rig.Fingers = new FingerPlace[Fingers];
                for (int f = 0; f < Fingers; f++)
                {
                    // spread is -0.5, -0.25, 0, 0.25, 0.5: the outer fingers sit radius - rootR to
                    // either side, are raised 0.3 * rootR towards the shoulder, and fan by ±8.5
                    // degrees, less the sleeve's inward turn at the palm for each pose.
                    float spread = f / 4f - 0.5f;
                    rig.Fingers[f] = new FingerPlace
                    {
                        Dx = spread * 2f * (radius - rootR),
                        Y = -palm + Mathf.Abs(spread) * rootR * 0.6f,
                        Cz = CurlOffset(raised, palm),
                        Tilt = -tilt,
                        RaisedCx = InwardOffset(raised, palm),
                        RestCx = InwardOffset(rest, palm),
                        RaisedRz = spread * FingerSpread - side * Mathf.Atan(InwardSlope(raised, palm)) * Mathf.Rad2Deg,
                        RestRz = spread * FingerSpread - side * Mathf.Atan(InwardSlope(rest, palm)) * Mathf.Rad2Deg,
                    };
                }
                // A unit direction in the body's frame from the shoulder towards the raised palm
                // point, found by rotating its local position with Axis.
                rig.End = (axis * new Vector3(InwardOffset(raised, palm), -palm, CurlOffset(raised, palm))).normalized;
                Arms[arm] = rig;
            }
        }

        // -------------------------------------------------------------------
        // the arms: two sleeves, each a lathed tube from shoulder to wrist that curls
        // forward and in towards her middle along its length, with a row of fingers at its end.
        // -------------------------------------------------------------------
        public const float ArmHeight    = 1.13f;
        /// <summary>
        /// ShoulderSink and ArmSink are multiples of ArmThick, as BuildArms uses them.
        /// </summary>
        public const float ShoulderSink = 1.05f;
        /// <summary>
        /// Heights are yBase values; the spacings are body x, mirrored for each side.
        /// </summary>
        public const float WristHeight  = 0.34f;
        public const float ArmSpacing   = 0.87f;
        public const float WristSpacing = 0.66f;
        public const float ArmThick     = 0.325f;
        public const float ArmSink      = 0.32f;
        /// <summary>
        /// At the far end of the sleeve the forward and inward bends reach Curl * L and Inward * L.
        /// </summary>
        public const float ArmCurl      = 0.43f;
        public const float ArmInward    = 0.35f;     // towards her middle
        public const float HandSize     = 0.76f;
        /// <summary>
        /// Used as a fraction of the finger's length, since its along parameter runs 0..1: the
        /// root-to-tip taper finishes 40% of the way out.
        /// </summary>
        public const float FingerLength = 0.4f;
        public const float FingerThick  = 0.05f;
        public const float FingerSpread = 17f;       // degrees
        /// <summary>
        /// At the tip the finger is pushed back 0.44 * 0.304 ≈ 0.134 along -z.
        /// </summary>
        public const float FingerCurl   = 0.44f;
        public const int   Fingers      = 5;
        // resting pose
        public const float RestTuck     = 16f;       // degrees
        public const float RestSpread   = 20.5f;
        public const float RestShorten  = 0.15f;
        /// <summary>
        /// Added to ArmInward for the rest mesh, giving 0.30.
        /// </summary>
        public const float RestInward   = -0.05f;
        public const float RestTwist    = 47f;
        // raised pose
        public const float AimHeight      = 1.30f;
        public const float AimMaxYaw      = 25f;     // degrees
        public const float RaiseTwist     = 59f;
        public const float RaiseExtend    = 0f;
        public const float RaiseNear      = 4f;
        public const float RaiseFar       = 6f;
        public const float RaiseSpeed     = 0.6f;
        public const float ArmGlowBlend   = 1.05f;

        /// <summary>
        /// Steps round the sleeve (also the nose's half sweep) and along its profile; the finger
        /// has its own counts.
        /// </summary>
        private const int   ArmSegments   = 24;
        private const int   ArmSteps      = 48;
        private const int   FingerSegments = 10;
        private const int   FingerSteps   = 16;

        /// <summary>
        /// Placement of one finger in the sleeve's local frame: Dx sideways, Y along (negative down
        /// the sleeve), Cz the forward curl offset, Tilt in degrees, and per pose an inward x
        /// offset and a RaisedRz or RestRz angle in degrees.
        /// </summary>
        internal struct FingerPlace { public float Dx, Y, Cz, Tilt, RaisedCx, RestCx, RaisedRz, RestRz; }
        /// <summary>
        /// Raised and rest vertex and normal arrays share the mesh's vertex order, and GlowFade has
        /// one entry per vertex.
        /// </summary>
        internal class ArmRig
        {
            public float Side;
            public Vector3 Shoulder;
            public Quaternion Axis;
            public float Len;          // along the rest line
            /// <summary>
            /// Unit direction from BuildArms.
            /// </summary>
            public Vector3 End;
            public Mesh Mesh;
            public Vector3[] RaisedVertices, RestVertices;  // the sleeve when raised / at rest
            public Vector3[] RaisedNormals, RestNormals;
            public float[] GlowFade;   // how strongly the glow shows on each vertex
            public FingerPlace[] Fingers;
        }

        /// <summary>
        /// Index 0 is the -x arm, index 1 the +x arm; replaced on each BuildArms call.
        /// </summary>
        public static ArmRig[] Arms;
        public static Mesh FingerMesh;

        /// <summary>
        /// R sleeve radius, Len straight length, CapLen rounded end, L = Len + CapLen used to
        /// normalise the bends, Bury the stub behind the shoulder, Side ±1.
        /// </summary>
        private struct ArmShape { public float R, Len, CapLen, L, Bury, Curl, Inward, Side; }

        /// <summary>
        /// Linear interpolation in column col of a table sorted by column 0, found by scanning for
        /// the bracketing pair. Example: FrontTrace at h = 0.0095, midway between 0 and 0.019,
        /// gives 0.47 + 0.5 * 0.024 = 0.482; an h outside the table's range, below as well as
        /// above, returns the last row.
        /// </summary>
        private static float Interp(float[,] table, float h, int col)
        {
            int rows = table.GetLength(0);
            for (int i = 0; i < rows - 1; i++)
            {
                float h0 = table[i, 0], h1 = table[i + 1, 0];
                if (h >= h0 && h <= h1) return table[i, col] + (table[i + 1, col] - table[i, col]) * ((h - h0) / (h1 - h0));
            }
            return table[rows - 1, col];
        }

        /// <summary>
        /// Builds one sleeve as a lathed profile: a tapering stub behind the shoulder, a tube of
        /// radius R for Len, then a quarter-ellipse cap; the deform bends it forward and inward and
        /// flattens it towards the tip.
        /// </summary>
        private static Mesh BuildArmMesh(ArmShape s)
        {
            float total = s.Len + s.CapLen;
            // from the tip, down the rest line to the far pole, and back up the other side
            List<Vector2> profile = new List<Vector2> { new Vector2(0f, -total) };
            for (int i = ArmSteps; i >= 0; i--)
            {
                // height runs from total at i = ArmSteps down to -Bury at i = 0, measured from the
                // shoulder along the sleeve; y is its negative, so the tip lies at y = -total and
                // the stub at +Bury.
                float height = -s.Bury + (total + s.Bury) * (i / (float)ArmSteps);
                float r;
                // Behind the shoulder the radius eases from R to 0.3 R at -Bury; along the tube it
                // is R; in the cap it is R * sqrt(1 - cap²), 0 at the tip, where the 0.001 floor
                // keeps the last ring just off the axis.
                if (height < 0f) r = s.R * (1f - 0.7f * Smooth(0f, s.Bury, -height));
                else if (height <= s.Len) r = s.R;
                else { float cap = (height - s.Len) / s.CapLen; r = s.R * Mathf.Sqrt(Mathf.Max(0f, 1f - cap * cap)); }
                profile.Add(new Vector2(Mathf.Max(r, 0.001f), -height));
            }
            // A pole on the axis at the stub's end, so both ends of the lathe are closed.
            profile.Add(new Vector2(0f, s.Bury));

            // Body u covers one circumference at about RadiusAt(1.2) ≈ 0.99, so scaling u by R
            // over that and v by the profile's length over the body's height (≈ 2.82) keeps texels
            // about the same size on both.
            float uScale = s.R / RadiusAt(1.2f);               // equal density round and along
            float vScale = (total + s.Bury) / (Top * Height);
            return Lathe(profile, ArmSegments, "HufsaArm", (x, y, z) =>
            {
                float along = -y;
                // fall is 0 up to half the straight length and 1 at the tip, so depth shrinks from
                // 88% to 63%; stub points, with negative along, get no curl or inward offset.
                float fall = Smooth(s.Len * 0.5f, total, along);
                return new Vector3(x + InwardOffset(s, along), y, z * (0.88f - 0.25f * fall) + CurlOffset(s, along));  // follows the curl and the inward bend
            }, uScale, vScale);
        }

        // One finger, shared by every finger of both hands: a short rounded tube that curls,
        // least at the root and most at the tip.
        private static Mesh BuildFingerMesh(float fr, float rootR, float len, float curl)
        {
            // profile: the arc bulging out from the root, then the rounded tip
            List<Vector2> profile = new List<Vector2> { new Vector2(0f, rootR) };
            // Radius eases from rootR towards 1.1 * fr over the first 40% while a linear term
            // removes 0.3 * fr by the tip, ending at 0.8 * fr at y = -len. Example with fr 0.038
            // and rootR 0.069: 0.069 at the root, about 0.037 at 40%, 0.030 at the tip.
            for (int i = 0; i <= FingerSteps; i++)
            {
                float along = i / (float)FingerSteps;
                float r = rootR + (fr * 1.1f - rootR) * Smooth(0f, FingerLength, along) - fr * 0.30f * along;
                profile.Add(new Vector2(r, -along * len));
            }
            // A quarter circle of radius 0.8 * fr continues from that last ring without a step and
            // ends on the axis at y = -len - 0.8 * fr.
            for (int i = 1; i <= 5; i++)
            {
                float arc = i / 5f * Mathf.PI / 2f;
                profile.Add(new Vector2(fr * 0.8f * Mathf.Cos(arc), -len - fr * 0.8f * Mathf.Sin(arc)));
            }
            profile.Reverse();                                  // tip first

            return Lathe(profile, FingerSegments, "HufsaFinger", (x, y, z) =>
            {
                float bow = Mathf.Max(0f, -y) / len;            // 0 at the root, 1 at the tip
                // At the tip z moves by -0.134; the rounded cap beyond len has bow above 1 and
                // curls a little more.
                return new Vector3(x, y, z - curl * len * bow * bow);
            }, 1f, 1f);
        }

        // a profile swept about the y axis, ring by ring
        private static Mesh Lathe(List<Vector2> profile, int seg, string name,
            Func<float, float, float, Vector3> deform, float uScale, float vScale)
        {
            // Sweeps each profile point (radius x, height y) round the y axis in seg steps, passes
            // it through deform and stitches ring i to ring i + 1 as the body does. v runs 0 to
            // vScale by profile index, not by distance.
            int ring = seg + 1;
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            for (int i = 0; i < profile.Count; i++)
            {
                for (int j = 0; j <= seg; j++)
                {
                    float a = (float)j / seg * Mathf.PI * 2f, r = profile[i].x;
                    // Before deform the point is (r sin a, y, r cos a), so a = 0 faces +z, like
                    // the body's angle 0.
                    verts.Add(deform(Mathf.Sin(a) * r, profile[i].y, Mathf.Cos(a) * r));
                    uvs.Add(new Vector2((float)j / seg * uScale, (float)i / (profile.Count - 1) * vScale));
                }
            }
            List<int> tris = new List<int>();
            for (int i = 0; i < profile.Count - 1; i++)
            {
                for (int j = 0; j < seg; j++)
                {
                    int a = i * ring + j, b = a + 1, c = a + ring, d = c + 1;
                    tris.Add(a); tris.Add(b); tris.Add(c);
                    tris.Add(b); tris.Add(d); tris.Add(c);
                }
            }
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Moves each vertex of any mesh 0.025 along its normal and reuses its triangles; the
        /// source needs one normal per vertex, and every vertex colour starts at zero.
        /// </summary>
        public static Mesh BuildShellMesh(Mesh source)
        {
            Vector3[] verts = source.vertices, normals = source.normals;
            for (int i = 0; i < verts.Length; i++) verts[i] += normals[i] * 0.025f;
            Mesh mesh = new Mesh
            {
                name = source.name + "GlowShell",
                vertices = verts,
                normals = normals,
                colors32 = new Color32[verts.Length],
                triangles = source.triangles,
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        // -------------------------------------------------------------------
        // textures
        // -------------------------------------------------------------------

        // Near-black cloth: a dark violet with a little per-pixel variation.
        public static Texture2D CloakTexture()
        {
            // A fixed seed and a fixed pixel order give the same tile on every call.
            const int W = 64, H = 32;
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Repeat,
                name = "HufsaCloak",
            };
            Color ink = new Color(0.036f, 0.014f, 0.054f);
            System.Random rng = new System.Random(1337);
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // mix lies in [0.88, 1.12); gamma converts the linear colour, and alpha is
                    // reset to 1 because multiplying a Color by a float scales alpha too.
                    float mix = 0.88f + (float)rng.NextDouble() * 0.24f;
                    Color color = (ink * mix).gamma; color.a = 1f;
                    tex.SetPixel(x, y, color);
                }
            tex.Apply();
            return tex;
        }

        // A frost patch: pale crystals in a ragged blob, transparent outside.
        public static Texture2D FrostPatchTexture(int seed)
        {
            // The random calls happen in a fixed order, so a given seed gives the same patch.
            const int S = 32;
            Texture2D tex = new Texture2D(S, S, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "HufsaFrostPatch",
            };
            System.Random rng = new System.Random(seed);
            Color[] crystal = { new Color(0.800f, 0.880f, 0.98f), new Color(0.880f, 0.930f, 1.00f), new Color(0.670f, 0.780f, 0.92f), new Color(0.96f, 0.98f, 1.00f) };
            // Three phases in [0, 6.28) turn the 2-, 3- and 5-lobed wobble of the outline, so
            // different seeds give differently shaped blobs.
            float phase = (float)rng.NextDouble() * 6.28f, phase2 = (float)rng.NextDouble() * 6.28f, phase3 = (float)rng.NextDouble() * 6.28f;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // u and v map pixel centres into (-1, 1) about the tile's middle; rim is the
                    // distance from it, edge the polar angle.
                    float u = (x + 0.5f) / S * 2f - 1f, v = (y + 0.5f) / S * 2f - 1f;
                    float rim = Mathf.Sqrt(u * u + v * v);
                    float edge = Mathf.Atan2(v, u);
                    // The outline radius is 0.84 plus up to 0.095 of wobble; (outline - rim) * 6
                    // ramps from 0 at the edge to 1 about 0.17 inside, with ±0.175 noise, then
                    // clamps. Example: the centre pixel (rim ≈ 0.044) gives about 4.8, clamped to
                    // 1; a rim of 1 clamps to 0.
                    float blob = Mathf.Clamp01((0.84f + 0.05f * Mathf.Sin(edge * 2f + phase) + 0.030f * Mathf.Sin(edge * 3f + phase2)
                        + 0.015f * Mathf.Sin(edge * 5f + phase3) - rim) * 6.0f + ((float)rng.NextDouble() - 0.5f) * 0.35f);
                    // About 6% of pixels are dimmed to 40%, and about 5% take the brightest
                    // crystal colour, the rest one of the first three.
                    if (rng.NextDouble() < 0.06) blob *= 0.4f;
                    Color frost = rng.NextDouble() < 0.05 ? crystal[3] : crystal[rng.Next(3)];
                    // Pixels at or below 0.05 become fully transparent; others keep 85% of blob,
                    // so alpha peaks at 0.85.
                    frost.a = blob <= 0.05f ? 0f : blob * 0.85f;
                    tex.SetPixel(x, y, frost);
                }
            tex.Apply();
            return tex;
        }

        // -------------------------------------------------------------------
        // A paw print as an alpha mask: a faint pad, a solid heel and five clawed toes.
        // -------------------------------------------------------------------

        public static Texture2D FootprintTexture()
        {
            // The shapes use drawing coordinates with y growing downward, and p flips each texture
            // row into that frame at the pixel centre; alpha is 0.45 on the pad and 0.95 on heel,
            // toes and claws.
            const int S = 128;
            Texture2D tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "HufsaFootprint" };
            Vector2[] pad = { new Vector2(40f, 64f), new Vector2(18f, 38f), new Vector2(22f, 26f), new Vector2(34f, 28f), new Vector2(40f, 18f),
                              new Vector2(52f, 20f), new Vector2(64f, 10f), new Vector2(76f, 20f), new Vector2(88f, 18f), new Vector2(94f, 28f),
                              new Vector2(106f, 26f), new Vector2(110f, 38f), new Vector2(88f, 64f) };
            Vector2[] heel = { new Vector2(42f, 64f), new Vector2(45f, 85f), new Vector2(50f, 100f), new Vector2(56f, 112f), new Vector2(64f, 117f),
                               new Vector2(72f, 112f), new Vector2(78f, 100f), new Vector2(83f, 85f), new Vector2(86f, 64f) };
            // Each toe is an angle in degrees and a reach in pixels, measured from the centre (64,
            // 66).
            float[,] toes = { { -50f, 34f }, { -25f, 44f }, { 0f, 50f }, { 25f, 44f }, { 50f, 34f } };
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, S - 1 - y + 0.5f);
                    float bright = InPolygon(p, pad) ? 0.45f : 0f;
                    if (InPolygon(p, heel)) bright = 0.95f;
                    // Stops once the pixel is already at full brightness.
                    for (int toe = 0; toe < toes.GetLength(0) && bright < 0.95f; toe++)
                    {
                        float lean = toes[toe, 0] * Mathf.Deg2Rad, reach = toes[toe, 1];
                        float dx = p.x - 64f, dz = p.y - 66f;
                        // Rotates the offset from (64, 66) into the toe's frame; negative forward
                        // points away from the heel, towards the top of the drawing, and positive
                        // angles turn a toe towards larger x.
                        float across = dx * Mathf.Cos(lean) + dz * Mathf.Sin(lean), forward = -dx * Mathf.Sin(lean) + dz * Mathf.Cos(lean);
                        // An ellipse 6 across and reach/2 long, centred at forward = -(reach/2 +
                        // 4), spanning -reach - 4 to -4. Example, middle toe (0°, reach 50):
                        // columns 58 to 70, drawing rows 12 to 62, and its claw runs on to row 4.
                        float e1 = across / 6f, e2 = (forward + reach / 2f + 4f) / (reach / 2f);
                        bool nail = InTriangle(new Vector2(across, forward), new Vector2(-3f, -reach - 3f), new Vector2(0f, -reach - 12f), new Vector2(3f, -reach - 3f));
                        if (e1 * e1 + e2 * e2 <= 1f || nail) bright = 0.95f;
                    }
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, bright));
                }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Even-odd ray casting: each edge, paired with the previous vertex and wrapping from last
        /// to first, flips inside when it straddles p's height and crosses to the right of p; level
        /// edges fail the straddle test, so the division never gets a zero denominator.
        /// </summary>
        private static bool InPolygon(Vector2 p, Vector2[] poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].y > p.y) != (poly[j].y > p.y) && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x) inside = !inside;
            return inside;
        }

        /// <summary>
        /// The point is inside or on an edge when the three cross products are not of mixed sign,
        /// which works for either winding order.
        /// </summary>
        private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            bool neg = d1 < 0f || d2 < 0f || d3 < 0f, pos = d1 > 0f || d2 > 0f || d3 > 0f;
            return !(neg && pos);
        }

        /// <summary>
        /// Rows of (height fraction, front breadth), ascending as Interp requires; breadth falls
        /// from 0.494 near the bottom to 0 at the top.
        /// </summary>
        private static readonly float[,] FrontTrace = {
            { 0.00f,0.47f}, { 0.019f,0.494f}, { 0.045f,0.477f}, { 0.079f,0.456f}, { 0.113f,0.437f}, { 0.147f,0.426f}, { 0.182f,0.420f}, { 0.216f,0.411f},
            { 0.25f,0.404f }, { 0.284f,0.400f}, { 0.318f,0.396f}, { 0.353f,0.389f}, { 0.387f,0.383f}, { 0.421f,0.374f}, { 0.455f,0.364f}, { 0.490f,0.351f},
            { 0.524f,0.336f}, { 0.558f,0.318f}, { 0.592f,0.299f}, { 0.627f,0.275f}, { 0.661f,0.251f}, { 0.695f,0.224f}, { 0.729f,0.201f}, { 0.747f,0.191f},
            { 0.764f,0.184f}, { 0.798f,0.172f}, { 0.832f,0.162f}, { 0.866f,0.152f}, { 0.901f,0.138f}, { 0.935f,0.120f}, { 0.952f,0.105f}, { 0.969f,0.087f}, { 0.986f,0.059f}, { 0.995f,0.035f}, { 1.00f,0.000f }
        };
        /// <summary>
        /// Rows of (height fraction, side breadth, lean); the lean grows from 0.002 to 0.25, which
        /// LeanAt scales to about 0.705 before ExtraLean.
        /// </summary>
        private static readonly float[,] SideTrace = {
            { 0f,0.401f,0.002f}, { 0.035f,0.403f,0.006f}, { 0.067f,0.402f,0.012f}, { 0.099f,0.400f,0.016f}, { 0.131f,0.396f,0.022f}, { 0.163f,0.391f,0.028f},
            { 0.195f,0.388f,0.034f}, { 0.226f,0.384f,0.042f}, { 0.258f,0.380f,0.049f}, { 0.290f,0.376f,0.056f}, { 0.322f,0.369f,0.062f}, { 0.354f,0.364f,0.069f},
            { 0.386f,0.358f,0.077f}, { 0.418f,0.350f,0.083f}, { 0.450f,0.339f,0.091f}, { 0.482f,0.327f,0.100f}, { 0.514f,0.312f,0.110f}, { 0.545f,0.293f,0.124f},
            { 0.577f,0.276f,0.133f}, { 0.609f,0.258f,0.147f}, { 0.641f,0.238f,0.163f}, { 0.673f,0.220f,0.176f}, { 0.705f,0.203f,0.190f}, { 0.737f,0.189f,0.204f},
            { 0.753f,0.183f,0.211f}, { 0.769f,0.176f,0.215f}, { 0.785f,0.171f,0.219f}, { 0.801f,0.167f,0.222f}, { .817f,.163f,0.226f}, { 0.833f,0.159f,0.230f},
            { 0.848f,0.154f,0.233f}, { 0.864f,0.151f,0.236f}, { 0.880f,0.147f,0.238f}, { 0.896f,0.140f,0.238f}, { 0.912f,0.131f,0.238f}, { 0.928f,0.121f,0.238f},
            { 0.944f,0.112f,0.240f}, { 0.960f,0.097f,0.243f}, { 0.976f,0.078f,0.246f}, { 0.992f,0.049f,0.250f}, { 1.00f,0f,0.250f }
        };
    }
}
