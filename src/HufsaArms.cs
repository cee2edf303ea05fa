/*
 * Poses each of her arms every frame from the local player's position. Awake collects the
 * ArmPivot/Axis/Twist/Reach/Arm chain for each rig in HufsaModel.Arms, together with that arm's
 * mesh, glow and fingers, and skips any arm whose chain is incomplete. LateUpdate eases one shared
 * raise value toward 1 as the player nears and turns it into a smoothstep ease. That ease blends
 * each pivot's rotation, shoulder twist and reach offset between rest and aim. The arm mesh, glow
 * shape and finger placement are rebuilt only when the rest blend has changed since it was last
 * shown.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hufsa
{
    /// <summary>
    /// Raises her glowing arms toward the player when close and lowers them again as the player
    /// moves away. Each arm is a pivot with a twist joint, a reach offset, a morphing arm mesh
    /// blended between raised and resting shapes, and a set of fingers placed along with it.
    /// </summary>
    internal class HufsaArms : MonoBehaviour
    {
        /// <summary>
        /// Runtime handles for one arm: Verts and Normals are reusable buffers sized from the rig,
        /// and Aim is the smoothed aiming rotation, valid once HasAim is set.
        /// </summary>
        private class Arm
        {
            public HufsaModel.ArmRig Rig;
            public Transform Pivot;
            public Transform Twist;
            public Transform Reach;
            public Transform[] Fingers;
            public Mesh Mesh;
            public Vector3[] Verts;
            public Vector3[] Normals;
            public SilhouetteGlow Glow;
            public Quaternion Aim;
            public bool HasAim;
        }

        private HufsaEntity entity;
        private Transform visual;
        private readonly List<Arm> arms = new List<Arm>();
        /// <summary>
        /// Raise level shared by every arm, from 0 (resting) to 1 (fully raised).
        /// </summary>
        private float raise;
        /// <summary>
        /// Rest blend last written into the meshes; -1 lies outside 0..1, so the first LateUpdate
        /// always builds the pose.
        /// </summary>
        private float shownRest = -1f;

        /// <summary>
        /// Filled in Awake with one entry per arm found and one per finger found; an entry is null
        /// if that object has no Renderer.
        /// </summary>
        public readonly List<Renderer> ArmRenderers = new List<Renderer>();
        public readonly List<Renderer> FingerRenderers = new List<Renderer>();

        private void Awake()
        {
            entity = GetComponent<HufsaEntity>();
            visual = transform.Find("HufsaVisual");
            // Without the visual child or rig data, arms stays empty and LateUpdate returns at
            // once.
            if (!visual || HufsaModel.Arms == null) return;
            for (int i = 0; i < HufsaModel.Arms.Length; i++)
            {
                Transform pivot = visual.Find("ArmPivot" + i);
                if (!pivot) continue;
                Transform twist = pivot.Find("Axis/Twist");
                Transform reach = twist ? twist.Find("Reach") : null;
                Transform arm = reach ? reach.Find("Arm") : null;
                if (!arm) continue;
                // Reading MeshFilter.mesh gives this object its own mesh instance, which OnDestroy
                // destroys; MarkDynamic hints that its vertices will be rewritten often.
                var a = new Arm
                {
                    Rig = HufsaModel.Arms[i],
                    Pivot = pivot,
                    Twist = twist,
                    Reach = reach,
                    Mesh = arm.GetComponent<MeshFilter>().mesh,
                    Glow = reach.Find("ArmGlow")?.GetComponent<SilhouetteGlow>()
                };
                a.Mesh.MarkDynamic();
                // Buffers are sized from RaisedVertices, and LateUpdate indexes RestVertices and
                // both normal arrays with the same index, so all four must be at least this long.
                int n = a.Rig.RaisedVertices.Length;
                a.Verts = new Vector3[n];
                a.Normals = new Vector3[n];
                a.Fingers = new Transform[a.Rig.Fingers.Length];
                for (int f = 0; f < a.Fingers.Length; f++)
                {
                    // A missing finger leaves a null slot, which is skipped when the fingers are
                    // placed.
                    a.Fingers[f] = reach.Find("Finger" + f);
                    if (a.Fingers[f]) FingerRenderers.Add(a.Fingers[f].GetComponent<Renderer>());
                }
                ArmRenderers.Add(arm.GetComponent<Renderer>());
                arms.Add(a);
            }
        }

        private void OnDestroy()
        {
            foreach (Arm a in arms) if (a.Mesh) Destroy(a.Mesh);
        }

        /// <summary>Sets the visibility of every arm's glow.</summary>
        public void SetGlowVisibility(float v)
        {
            foreach (Arm a in arms) if (a.Glow) a.Glow.Visibility = v;
        }

        private void LateUpdate()
        {
            if (arms.Count == 0) return;
            float dt = Time.deltaTime;
            Player player = Player.m_localPlayer;
            // The arms track only a living local player while this entity is not vanishing;
            // otherwise they sink back to rest.
            bool local = player && !player.IsDead() && (!entity || !entity.Vanishing);
            // While PhotoHold is set, the arms aim at the camera instead of at the player's aim
            // height.
            Vector3 point = HufsaEntity.PhotoHold && GameCamera.instance
                ? GameCamera.instance.transform.position
                : player ? player.transform.position + Vector3.up * HufsaModel.AimHeight : Vector3.zero;

            // The arms come up as the player gets within a few metres of her.
            float want = 0f;
            if (local)
            {
                Vector3 d = point - transform.position;
                // Height is dropped, so only ground distance decides the raise.
                d.y = 0f;
                want = 1f - HufsaModel.Smooth(HufsaModel.RaiseNear, HufsaModel.RaiseFar, d.magnitude);
            }
            // raise changes by at most RaiseSpeed per second, so it cannot jump even when want
            // does.
            raise = Mathf.MoveTowards(raise, want, dt * HufsaModel.RaiseSpeed);
            // Smoothstep so the motion eases in and out.
            float ease = raise * raise * (3f - 2f * raise);
            // rest is the complement of ease: raise 0.25 gives ease 0.15625 and rest 0.84375.
            float rest = 1f - ease;

            Vector3 target = local ? visual.InverseTransformPoint(point) : Vector3.zero;
            // Frame-rate-independent smoothing factor: at 60 fps, dt is about 0.0167 and k about
            // 0.049, so Aim closes roughly 5% of its gap each frame.
            float k = 1f - Mathf.Exp(-dt * 3f);

            // The mesh is only rewritten while the pose changes; doing it every frame would
            // re-upload the buffer for nothing.
            bool moving = Mathf.Abs(rest - shownRest) > 0.001f;

            foreach (Arm a in arms)
            {
                HufsaModel.ArmRig rig = a.Rig;
                // Relaxed pose: tilted forward and angled out from the body.
                Quaternion relaxed = Quaternion.AngleAxis(HufsaModel.RestTuck, Vector3.right)
                                   * Quaternion.AngleAxis(rig.Side * HufsaModel.RestSpread, Vector3.forward);
                if (local)
                {
                    // Direction from this arm's shoulder to the target, in the visual's local
                    // space.
                    Vector3 t = (target - rig.Shoulder).normalized;
                    // Limit how far the arm swings sideways from straight ahead.
                    float yaw = Mathf.Atan2(t.x, t.z);
                    // Horizontal length of the unit vector; rebuilding x and z from it at the
                    // clamped yaw keeps t at unit length with its vertical part unchanged.
                    float reach = Mathf.Sqrt(t.x * t.x + t.z * t.z);
                    const float maxTurnIn = HufsaModel.AimMaxYaw * Mathf.Deg2Rad;
                    if (Mathf.Abs(yaw) > maxTurnIn)
                    {
                        float clamped = Mathf.Sign(yaw) * maxTurnIn;
                        t = new Vector3(Mathf.Sin(clamped) * reach, t.y, Mathf.Cos(clamped) * reach);
                    }
                    // Rotation that turns the rig's End direction onto the target; the first aim
                    // is taken as is, and later ones are approached by k.
                    var aim = Quaternion.FromToRotation(rig.End, t);
                    a.Aim = a.HasAim ? Quaternion.Slerp(a.Aim, aim, k) : aim;
                    a.HasAim = true;
                }
                // HasAim stays set after the player leaves, so the pivot keeps blending toward the
                // last aim while ease falls to 0.
                a.Pivot.localRotation = a.HasAim ? Quaternion.Slerp(relaxed, a.Aim, ease) : relaxed;
                // The shoulders twist outward as the arms rise.
                a.Twist.localRotation = Quaternion.AngleAxis(rig.Side * ease * HufsaModel.RaiseTwist,
                                                             Vector3.up);
                // At rest the hand drops slightly.
                a.Reach.localPosition = new Vector3(0f,
                    (rest * HufsaModel.RestShorten) * rig.Len, 0f);

                if (moving)
                {
                    for (int i = 0; i < a.Verts.Length; i++)
                    {
                        a.Verts[i] = Vector3.LerpUnclamped(rig.RaisedVertices[i], rig.RestVertices[i], rest);
                        // Normals are renormalised because a lerp between two unit vectors comes
                        // out shorter than 1 part way between them.
                        a.Normals[i] = Vector3.LerpUnclamped(rig.RaisedNormals[i], rig.RestNormals[i], rest).normalized;
                    }
                    a.Mesh.vertices = a.Verts;
                    a.Mesh.normals = a.Normals;
                    // Bounds must follow the new shape, or the arm could be culled while still on
                    // screen.
                    a.Mesh.RecalculateBounds();
                    if (a.Glow) a.Glow.SetShape(a.Verts, a.Normals);

                    // The fingers swing about the up axis as the arm relaxes.
                    float twist = rig.Side * rest * HufsaModel.RestTwist;
                    // Each finger's Dx offset is rotated about the up axis by this twist, while
                    // its Y and Cz stay fixed and its centre cx moves between rest and raised.
                    float c = Mathf.Cos(twist * Mathf.Deg2Rad), sn = Mathf.Sin(twist * Mathf.Deg2Rad);
                    for (int i = 0; i < a.Fingers.Length; i++)
                    {
                        if (!a.Fingers[i]) continue;
                        HufsaModel.FingerPlace f = rig.Fingers[i];
                        float cx = Mathf.Lerp(f.RaisedCx, f.RestCx, rest);
                        a.Fingers[i].localPosition = new Vector3(
                            cx + f.Dx * c,
                            f.Y,
                            f.Cz - f.Dx * sn);
                        // Applied as a tilt about x, then the twist about up, then a roll about
                        // forward lerped between raised and rest.
                        a.Fingers[i].localRotation = Quaternion.AngleAxis(f.Tilt, Vector3.right)
                            * Quaternion.AngleAxis(twist, Vector3.up)
                            * Quaternion.AngleAxis(Mathf.Lerp(f.RaisedRz, f.RestRz, rest), Vector3.forward);
                    }
                }
            }
            // Recorded only after every arm is written, so all arms share the same test next
            // frame.
            if (moving) shownRest = rest;
        }
    }
}
