/*
 * Tints plants, trees, logs and rocks near each active Hufsa toward a frost colour, then fades the
 * tint back out. Once a second, Scan rebuilds a map from each renderer to its target frost amount,
 * using overlap-sphere hits around every non-vanishing Hufsa within 200 m of the local player.
 * Every frame, Fade moves each renderer's stored amount toward its target and writes per-material
 * colour overrides through one shared MaterialPropertyBlock. Original colours are captured once
 * per renderer so the tint blends from them, and the override is cleared when the amount reaches
 * zero or the feature is switched off.
 */
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Configuration;

namespace Hufsa
{
    /// <summary>
    /// Hufsa freezes the woods: bushes, trees, stumps, logs and rocks within the cold radius
    /// shift toward the configured frost colour through a per-renderer property block.
    /// The tint fades out once Hufsa passes or is gone.
    /// </summary>
    internal class FrostVisuals : MonoBehaviour
    {
        /// <summary>
        /// Amount is the frost currently shown, from 0 to 1, before FrostStrength scales it.
        /// BaseColors holds one _Color per shared material slot, captured when the renderer is
        /// first targeted.
        /// </summary>
        private class Entry { public float Amount; public Color[] BaseColors; }
        /// <summary>
        /// Every renderer that currently carries an override. An entry is dropped once its amount
        /// falls to zero or its renderer is destroyed.
        /// </summary>
        private readonly Dictionary<Renderer, Entry> entries = new Dictionary<Renderer, Entry>();
        /// <summary>
        /// Rebuilt on every scan, mapping each reached renderer to the frost amount it should fade
        /// toward.
        /// </summary>
        private readonly Dictionary<Renderer, float> targets = new Dictionary<Renderer, float>();
        /// <summary>
        /// Cleared once per scan, not per Hufsa, so a root already reached by an earlier Hufsa in
        /// this scan is skipped and keeps that Hufsa's amount.
        /// </summary>
        private readonly HashSet<GameObject> scannedRoots = new HashSet<GameObject>();
        /// <summary>
        /// Keys are collected here and removed after the loop, because a Dictionary cannot be
        /// modified while it is being enumerated.
        /// </summary>
        private readonly List<Renderer> removeBuffer = new List<Renderer>();
        /// <summary>
        /// Fixed buffer for OverlapSphereNonAlloc, so colliders beyond 4096 in one sphere are
        /// ignored.
        /// </summary>
        private readonly Collider[] hits = new Collider[4096];
        private MaterialPropertyBlock mpb;
        private float scanTimer;
        private const float FadeSeconds = 3f;
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        private void Update()
        {
            if (!HufsaConfig.FoliageFrostEnabled.Value)
            {
                // Switching the option off restores every tinted renderer at once, with no fade.
                if (entries.Count > 0) ClearAll();
                return;
            }
            scanTimer -= Time.deltaTime;
            // Scans once a second and fades every frame. The timer starts at zero, so the first
            // frame scans immediately.
            if (scanTimer <= 0f) { scanTimer = 1f; Scan(); }
            Fade(Time.deltaTime);
        }

        private void Scan()
        {
            targets.Clear();
            scannedRoots.Clear();
            Player player = Player.m_localPlayer;
            // With no local player the targets stay empty, so every existing tint fades out.
            if (!player) return;
            foreach (HufsaEntity hufsa in HufsaEntity.Instances)
            {
                if (hufsa.Vanishing) continue;
                float radius = hufsa.IsHunter ? HufsaConfig.ColdRadius.Value : HufsaConfig.WatcherFrostRadius.Value;
                if (radius <= 0f) continue;
                // Comparing squared lengths avoids a square root: 200 m becomes 40000.
                if ((hufsa.transform.position - player.transform.position).sqrMagnitude > 200f * 200f) continue;
                float amount = hufsa.FrostFactor;
                int count = Physics.OverlapSphereNonAlloc(hufsa.transform.position, radius, hits);
                for (int i = 0; i < count; i++)
                {
                    GameObject root = FindFrostableRoot(hits[i]);
                    if (!root || !scannedRoots.Add(root)) continue;
                    Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
                    foreach (Renderer r in renderers)
                    {
                        if (r is ParticleSystemRenderer) continue; // particle effects stay untinted
                        // A renderer reached through more than one root keeps the largest amount.
                        if (!targets.TryGetValue(r, out float current) || amount > current) targets[r] = amount;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a collider to the object whose renderers get tinted. Built pieces and characters
        /// are excluded; otherwise it returns the nearest parent with TreeBase, TreeLog, Pickable,
        /// Destructible, MineRock or MineRock5, tried in that order.
        /// </summary>
        private static GameObject FindFrostableRoot(Collider c)
        {
            if (!c) return null;
            if (c.GetComponentInParent<Piece>()) return null;
            if (c.GetComponentInParent<Character>()) return null;
            Component anchor = c.GetComponentInParent<TreeBase>();
            if (!anchor) anchor = c.GetComponentInParent<TreeLog>();
            if (!anchor) anchor = c.GetComponentInParent<Pickable>();
            if (!anchor) anchor = c.GetComponentInParent<Destructible>();
            if (!anchor) anchor = c.GetComponentInParent<MineRock>();
            if (!anchor) anchor = c.GetComponentInParent<MineRock5>();
            return anchor ? anchor.gameObject : null;
        }

        private void Fade(float dt)
        {
            if (mpb == null) mpb = new MaterialPropertyBlock();
            Color frostColor = HufsaConfig.FrostColor.Value;
            float strength = HufsaConfig.FrostStrength.Value;
            // New targets get an entry at amount zero, so the tint starts from the base colour and
            // fades in.
            foreach (Renderer r in targets.Keys)
                if (r && !entries.ContainsKey(r)) entries[r] = new Entry { BaseColors = ReadBaseColors(r) };

            removeBuffer.Clear();
            foreach (var kv in entries)
            {
                Renderer r = kv.Key;
                Entry e = kv.Value;
                // Destroyed renderers test false and are only removed from the map.
                if (!r) { removeBuffer.Add(r); continue; }
                float target = targets.TryGetValue(r, out float t) ? t : 0f;
                // A renderer already at a nonzero target needs no rewrite. A zero target still
                // passes through, so it can reach the removal below.
                if (Mathf.Approximately(e.Amount, target) && target > 0f) continue;
                // Amount moves by at most dt/3 per frame, so a full change from 0 to 1 takes three
                // seconds; at 60 fps each step is about 0.0056.
                e.Amount = Mathf.MoveTowards(e.Amount, target, dt / FadeSeconds);
                if (e.Amount <= 0f) { Restore(r, e); removeBuffer.Add(r); continue; }
                for (int m = 0; m < e.BaseColors.Length; m++)
                {
                    mpb.Clear();
                    // The colour goes from the captured base toward frost by Amount times
                    // FrostStrength. With Amount 0.5 and strength 0.8, it sits 40% of the way.
                    mpb.SetColor(ColorId, Color.Lerp(e.BaseColors[m], frostColor, e.Amount * strength));
                    r.SetPropertyBlock(mpb, m);
                }
            }
            foreach (Renderer r in removeBuffer) entries.Remove(r);
        }

        /// <summary>
        /// Slots with no material, or whose material has no _Color property, fall back to white.
        /// </summary>
        private static Color[] ReadBaseColors(Renderer r)
        {
            Material[] mats = r.sharedMaterials;
            Color[] colors = new Color[mats.Length];
            for (int i = 0; i < mats.Length; i++)
                colors[i] = mats[i] && mats[i].HasProperty(ColorId) ? mats[i].GetColor(ColorId) : Color.white;
            return colors;
        }

        /// <summary>
        /// An empty block on each slot removes the override, so the material's own colour shows
        /// again.
        /// </summary>
        private void Restore(Renderer r, Entry e)
        {
            mpb.Clear();
            for (int i = 0; i < e.BaseColors.Length; i++) r.SetPropertyBlock(mpb, i);
        }

        private void ClearAll()
        {
            if (mpb == null) mpb = new MaterialPropertyBlock();
            foreach (var kv in entries)
                if (kv.Key) Restore(kv.Key, kv.Value);
            entries.Clear();
        }
    }
}
