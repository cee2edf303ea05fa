/*
 * Drives Hufsa's arm rigs and fades groups of renderers. At Awake, HufsaArms finds each ArmPivot
 * child under HufsaVisual and keeps a writable mesh and finger transforms per arm. Every
 * LateUpdate it eases a raise value by the horizontal distance to the local player, or to the
 * camera during PhotoHold. That value rotates the pivot, twist and reach transforms and blends
 * mesh vertices, normals, glow shape and finger poses between the rig's raised and rest data.
 * RevealFader takes a renderer list and switches it between a lit material copy, a tinted
 * see-through material and disabled, from a 0 to 1 visibility.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hufsa
{
    /// <summary>
    /// Raises Hufsa's arms toward the local player when close, and blends the arm meshes
    /// between their raised and resting vertex sets. The mesh is only rebuilt when the
    /// blend has changed noticeably.
    /// </summary>
    internal class HufsaArms : MonoBehaviour
    {
        /// <summary>
        /// Per-arm state: the rig data, the three transforms the pose passes through, the arm's own
        /// mesh with scratch vertex and normal arrays reused on every rebuild, and an aim kept
        /// between frames.
        /// </summary>
        private class Arm
        {
            public HufsaModel.ArmRig Rig;
            public Transform Pivot, Twist, Reach;
            public Transform[] Fingers;
            public Mesh Mesh;
            public Vector3[] Verts, Normals;
            public SilhouetteGlow Glow;
            /// <summary>
            /// Aim is the smoothed rotation toward the watcher. HasAim stays false until the first
            /// frame with a watcher, so that frame snaps straight to the wanted rotation.
            /// </summary>
            public Quaternion Aim;
            public bool HasAim;
        }
        private HufsaEntity entity;
        private Transform visual;
        /// <summary>
        /// Eased raise amount from 0 to 1. The rest blend is derived from it every frame.
        /// </summary>
        private float raise;
        private readonly List<Arm> arms = new List<Arm>();
        /// <summary>
        /// The rest blend the meshes last showed. Starting at -1 forces a rebuild on the first
        /// LateUpdate.
        /// </summary>
        private float shownRest = -1f;

        /// <summary>The arms' renderers.</summary>
        public readonly List<Renderer> ArmRenderers = new List<Renderer>();
        /// <summary>The fingers' renderers.</summary>
        public readonly List<Renderer> FingerRenderers = new List<Renderer>();

        private void Awake()
        {
            entity = GetComponent<HufsaEntity>();
            visual = transform.Find("HufsaVisual");
            // Without the visual child or rig data, the arms list stays empty and LateUpdate
            // returns at once.
            if (!visual || HufsaModel.Arms == null) return;
            for (int i = 0; i < HufsaModel.Arms.Length; i++)
            {
                Transform pivot = visual.Find("ArmPivot" + i);
                if (!pivot) continue;
                Transform twist = pivot.Find("Axis/Twist");
                Transform reach = twist ? twist.Find("Reach") : null;
                Transform armT = reach ? reach.Find("Arm") : null;
                // Pivots that are missing, or that lack the Axis/Twist/Reach/Arm chain, are
                // skipped, so arms may hold fewer entries than HufsaModel.Arms. Each kept arm
                // still uses the rig at its own index.
                if (!armT) continue;
                Arm a = new Arm { Rig = HufsaModel.Arms[i], Pivot = pivot, Twist = twist, Reach = reach };
                // Reading MeshFilter.mesh gives this object its own mesh instance, which OnDestroy
                // destroys. MarkDynamic hints that its vertices will be rewritten often.
                a.Mesh = armT.GetComponent<MeshFilter>().mesh;
                a.Mesh.MarkDynamic();
                // Scratch arrays are sized from RaisedVertices, and the rest and normal arrays are
                // read at the same indices, so the rig's vertex lists must be equally long.
                a.Verts = new Vector3[a.Rig.RaisedVertices.Length];
                a.Normals = new Vector3[a.Rig.RaisedVertices.Length];
                a.Fingers = new Transform[a.Rig.Fingers.Length];
                for (int f = 0; f < a.Fingers.Length; f++)
                {
                    // A missing finger leaves a null slot, which LateUpdate skips.
                    a.Fingers[f] = reach.Find("Finger" + f);
                    if (a.Fingers[f]) FingerRenderers.Add(a.Fingers[f].GetComponent<Renderer>());
                }
                ArmRenderers.Add(armT.GetComponent<Renderer>());
                Transform glowT = reach.Find("ArmGlow");
                a.Glow = glowT ? glowT.GetComponent<SilhouetteGlow>() : null;
                arms.Add(a);
            }
        }

        private void OnDestroy()
        {
            foreach (Arm a in arms) if (a.Mesh) Destroy(a.Mesh);
        }

        public void SetGlowVisibility(float v)
        {
            foreach (Arm a in arms) if (a.Glow) a.Glow.Visibility = v;
        }

        /// <summary>
        /// Raises the arms as the watcher comes within a few metres, aims each arm toward
        /// the watcher with a capped horizontal turn, and re-blends the mesh and fingers
        /// when the raise has changed.
        /// </summary>
        private void LateUpdate()
        {
            if (arms.Count == 0) return;
            float dt = Time.deltaTime;
            Player player = Player.m_localPlayer;
            // The arms track only when a live player exists and this Hufsa is not vanishing.
            // Otherwise the target is zero and the arms lower.
            bool lookingAtWatchers = player && !player.IsDead() && (!entity || !entity.Vanishing);
            // During PhotoHold the camera is the watcher point; otherwise it is a spot 1.3 m above
            // the player's position.
            Vector3 watchers = HufsaEntity.PhotoHold && GameCamera.instance
                ? GameCamera.instance.transform.position
                : (player ? player.transform.position + Vector3.up * HufsaModel.AimHeight : Vector3.zero);
            float target = 0f;
            if (lookingAtWatchers)
            {
                Vector3 toWatchers = watchers - transform.position;
                toWatchers.y = 0f;
                // Only horizontal distance counts. It goes through HufsaModel.Smooth with bounds 4
                // and 6, and the result is inverted.
                target = 1f - HufsaModel.Smooth(HufsaModel.RaiseNear, HufsaModel.RaiseFar, toWatchers.magnitude);
            }
            // Raise changes by at most 0.6 per second, so a full raise takes about 1.7 s.
            raise = Mathf.MoveTowards(raise, target, dt * HufsaModel.RaiseSpeed);
            // Smoothstep of raise, which eases motion at both ends: 0.5 gives 0.5, and 0.25 gives
            // 0.15625.
            float t = raise * raise * (3f - 2f * raise);
            float rest = 1f - t;
            Vector3 localWatchers = lookingAtWatchers ? visual.InverseTransformPoint(watchers) : Vector3.zero;
            // Frame-rate independent smoothing. At 60 fps aimK is about 0.049, so the aim closes
            // roughly 5% of the gap each frame.
            float aimK = 1f - Mathf.Exp(-dt * 3f);
            // Meshes are rebuilt only when the rest blend has moved more than 0.001 since it was
            // last shown. Transforms still update every frame.
            bool update = Mathf.Abs(rest - shownRest) > 0.001f;

            foreach (Arm a in arms)
            {
                HufsaModel.ArmRig r = a.Rig;
                Quaternion neutral = Quaternion.AngleAxis(HufsaModel.RestTuck, Vector3.right) * Quaternion.AngleAxis(r.Side * HufsaModel.RestSpread, Vector3.forward);
                if (lookingAtWatchers)
                {
                    // Direction from the shoulder to the watcher, in the visual's local space.
                    Vector3 dir = (localWatchers - r.Shoulder).normalized;
                    float turn = Mathf.Atan2(dir.x, dir.z);
                    float amp = Mathf.Sqrt(dir.x * dir.x + dir.z * dir.z);
                    float cap = HufsaModel.AimMaxYaw * Mathf.Deg2Rad;
                    // The horizontal turn is clamped to ±25° while keeping dir's height and
                    // horizontal length. A watcher 60° to the side is aimed at as if they stood at
                    // 25°.
                    if (Mathf.Abs(turn) > cap)
                    {
                        float c = Mathf.Sign(turn) * cap;
                        dir = new Vector3(Mathf.Sin(c) * amp, dir.y, Mathf.Cos(c) * amp);
                    }
                    // Rotation that carries the rig's End vector onto the clamped direction.
                    Quaternion want = Quaternion.FromToRotation(r.End, dir);
                    a.Aim = a.HasAim ? Quaternion.Slerp(a.Aim, want, aimK) : want;
                    a.HasAim = true;
                }
                // The pivot blends from neutral to the aim by t, so a lowered arm ignores the
                // watcher. The stored aim outlives the watcher and is reused on the next raise.
                a.Pivot.localRotation = a.HasAim ? Quaternion.Slerp(neutral, a.Aim, t) : neutral;
                // Twist grows with t to 59° at full raise, with its sign set by Side.
                a.Twist.localRotation = Quaternion.AngleAxis(r.Side * t * HufsaModel.RaiseTwist, Vector3.up);
                a.Reach.localPosition = new Vector3(0, (-t * HufsaModel.RaiseExtend + rest * HufsaModel.RestShorten) * r.Len, 0);
                if (!update) continue;
                for (int i = 0; i < a.Verts.Length; i++)
                {
                    // Rest 0 gives the raised vertices and rest 1 the rest vertices. Normals are
                    // renormalized because a blend of unit vectors can be shorter than unit
                    // length.
                    a.Verts[i] = Vector3.LerpUnclamped(r.RaisedVertices[i], r.RestVertices[i], rest);
                    a.Normals[i] = Vector3.LerpUnclamped(r.RaisedNormals[i], r.RestNormals[i], rest).normalized;
                }
                a.Mesh.vertices = a.Verts;
                a.Mesh.normals = a.Normals;
                // Bounds are recomputed so culling matches the moved vertices.
                a.Mesh.RecalculateBounds();
                if (a.Glow) a.Glow.SetShape(a.Verts, a.Normals);
                // Fingers are re-posed for the same blend the arm is showing.
                if (a.Fingers.Length == 0) continue;
                // Fingers turn about Y by up to 47° as the arm rests, signed by Side. At rest 0.5
                // on Side 1 this is 23.5°.
                float yaw = r.Side * rest * HufsaModel.RestTwist;
                float cos = Mathf.Cos(yaw * Mathf.Deg2Rad), sin = Mathf.Sin(yaw * Mathf.Deg2Rad);
                for (int i = 0; i < a.Fingers.Length; i++)
                {
                    if (!a.Fingers[i]) continue;
                    HufsaModel.FingerPlace p = r.Fingers[i];
                    float cx = Mathf.Lerp(p.RaisedCx, p.RestCx, rest);
                    // Dx is rotated by the yaw about the finger base at (cx, Y, Cz), matching the
                    // yaw in the rotation below.
                    a.Fingers[i].localPosition = new Vector3(cx + p.Dx * cos, p.Y, p.Cz - p.Dx * sin);
                    a.Fingers[i].localRotation = Quaternion.AngleAxis(p.Tilt, Vector3.right)
                        * Quaternion.AngleAxis(yaw, Vector3.up)
                        * Quaternion.AngleAxis(Mathf.Lerp(p.RaisedRz, p.RestRz, rest), Vector3.forward);
                }
            }
            // Recorded after the loop, so every arm was rebuilt for the same blend.
            if (update) shownRest = rest;
        }
    }

    /// <summary>
    /// Fades a set of renderers in and out: fully visible uses an instance copy of their
    /// material, partly visible swaps to a see-through sprite material, and near zero
    /// disables them.
    /// </summary>
    internal class RevealFader
    {
        /// <summary>
        /// Lit stays null when the list is empty or its first renderer is gone, which makes Set do
        /// nothing.
        /// </summary>
        public readonly Material Lit;
        private readonly List<Renderer> renderers;
        private readonly Material see;
        private Material current;
        /// <summary>
        /// Starts true, matching renderers that begin enabled. The first Set below 0.01 disables
        /// them.
        /// </summary>
        private bool shown = true;

        public RevealFader(List<Renderer> renderers)
        {
            this.renderers = renderers;
            if (renderers.Count == 0 || !renderers[0]) return;
            // instance copy, so the shared material isn't recoloured
            Lit = new Material(renderers[0].sharedMaterial);
            // Without the sprite shader there is no see-through material, so partial visibility
            // shows the lit copy instead.
            if (HufsaPrefabs.SpriteShader)
                see = new Material(HufsaPrefabs.SpriteShader) { mainTexture = Lit.HasProperty("_MainTex") ? Lit.mainTexture : null };
            Use(Lit);
        }

        /// <summary>Sets visibility from 0 (hidden) to 1 (fully shown).</summary>
        public void Set(float k)
        {
            if (!Lit) return;
            // Renderer enable state changes only when k crosses 0.01.
            bool vis = k > 0.01f;
            if (vis != shown)
            {
                foreach (Renderer r in renderers) if (r) r.enabled = vis;
                shown = vis;
            }
            if (!vis) return;
            if (k >= 0.99f || !see) { Use(Lit); return; }
            // The see-through pass keeps the material's tint, scaled by the ambient light.
            Color tint = Lit.HasProperty("_Color") ? Lit.color : Color.white;
            // Ambient brightness times 1.5, clamped to 0.15..1. An ambient maximum of 0.4 gives
            // 0.6, and a dark scene never goes below 0.15.
            float view = Mathf.Clamp(RenderSettings.ambientLight.maxColorComponent * 1.5f, 0.15f, 1f);
            // Alpha carries k, so k 0.5 draws at half opacity.
            see.color = new Color(tint.r * view, tint.g * view, tint.b * view, k);
            Use(see);
        }

        private void Use(Material m)
        {
            // Assigning only on a change avoids rewriting every renderer's material every frame.
            if (current == m) return;
            foreach (Renderer r in renderers) if (r) r.sharedMaterial = m;
            current = m;
        }

        /// <summary>
        /// Destroys the two materials this instance created. Callers must invoke it, because the
        /// class is not a Unity object.
        /// </summary>
        public void Destroy()
        {
            if (Lit) UnityEngine.Object.Destroy(Lit);
            if (see) UnityEngine.Object.Destroy(see);
        }
    }
}
