/*
 * Tints frostable scenery near each Hufsa on this client only. Update rescans about once a second:
 * Scan rebuilds targets, mapping every non-particle renderer under each frostable root inside an
 * entity's radius to the strongest FrostFactor reaching it. Fade then runs every frame. It starts
 * tracking newly targeted renderers with their original material colours, eases each entry's
 * amount toward its target, and writes blended colours through one shared MaterialPropertyBlock.
 * Entries whose target has gone fade to zero, have their overrides cleared and are dropped, and
 * turning the config off restores everything at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hufsa
{
    /// <summary>
    /// Gives nearby frostable objects a pale icy tint. The tree, log, stump, bush, boulder or copper
    /// node themselves are frozen: their own renderers are retinted with a per-object material
    /// property block and restored as she leaves. Every renderer except particles counts.
    /// Per client, so no world edits.
    /// </summary>
    internal class FrostVisuals : MonoBehaviour
    {
        /// <summary>
        /// Per-renderer fade state: BaseColors holds one colour per shared material slot, read once
        /// when tracking starts, and Amount is the current frost level from 0 to 1.
        /// </summary>
        private class Entry
        {
            public Color[] BaseColors;
            public float Amount;
        }

        /// <summary>
        /// Seconds a full 0 to 1 fade takes, since Fade steps Amount by dt / FadeSeconds; from 0, a
        /// target of 0.8 is reached in 2.4 s.
        /// </summary>
        private const float FadeSeconds = 3f;

        private readonly Dictionary<Renderer, Entry> entries = new Dictionary<Renderer, Entry>();
        /// <summary>
        /// Rebuilt by every Scan; any tracked renderer missing from here fades back out in Fade.
        /// </summary>
        private readonly Dictionary<Renderer, float> targets = new Dictionary<Renderer, float>();
        /// <summary>
        /// Keeps a root reached through several colliders, or by several entities, from being
        /// walked more than once per scan.
        /// </summary>
        private readonly HashSet<GameObject> scannedRoots = new HashSet<GameObject>();
        private readonly List<Renderer> removeBuffer = new List<Renderer>();
        /// <summary>
        /// OverlapSphereNonAlloc fills at most this many colliders per query, and any beyond 4096
        /// are ignored.
        /// </summary>
        private readonly Collider[] hits = new Collider[4096];
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private MaterialPropertyBlock mpb;
        private float scanTimer;

        private void Update()
        {
            if (!HufsaConfig.FoliageFrostEnabled.Value)
            {
                if (entries.Count > 0) ClearAll();
                return;
            }

            // scanTimer starts at 0, so the first enabled frame scans at once and later scans
            // follow once per second, while fading runs every frame in between.
            scanTimer -= Time.deltaTime;
            if (scanTimer <= 0f)
            {
                scanTimer = 1f;
                Scan();
            }
            Fade(Time.deltaTime);
        }

        private void Scan()
        {
            targets.Clear();
            scannedRoots.Clear();
            Player player = Player.m_localPlayer;
            if (!player) return;

            foreach (var h in HufsaEntity.Instances)
            {
                if (h.Vanishing) continue;
                float radius = h.IsHunter ? HufsaConfig.ColdRadius.Value
                                          : HufsaConfig.WatcherFrostRadius.Value;
                if (radius <= 0f) continue;
                // Entities more than 200 m from the local player are skipped; the comparison is
                // squared to avoid a square root.
                if ((h.transform.position - player.transform.position).sqrMagnitude > 200f * 200f) continue;

                float amount = h.FrostFactor;
                int count = Physics.OverlapSphereNonAlloc(h.transform.position, radius, hits);
                for (int i = 0; i < count; i++)
                {
                    GameObject root = FindFrostableRoot(hits[i]);
                    if (!root || !scannedRoots.Add(root)) continue;
                    foreach (var r in root.GetComponentsInChildren<Renderer>())
                    {
                        if (r is ParticleSystemRenderer) continue;
                        // Where entities overlap, a renderer keeps the highest amount, so 0.3 and
                        // 0.7 give 0.7.
                        if (!targets.TryGetValue(r, out float existing) || amount > existing)
                            targets[r] = amount;
                    }
                }
            }
        }

        private static GameObject FindFrostableRoot(Collider c)
        {
            if (!c) return null;
            // Building pieces and creatures are never frosted, even when they also carry one of
            // the components checked below.
            if (c.GetComponentInParent<Piece>() || c.GetComponentInParent<Character>()) return null;
            // Checked in this order, and the first component found decides which object is the
            // root whose renderers get tinted.
            Component component = c.GetComponentInParent<TreeBase>();
            if (!component) component = c.GetComponentInParent<TreeLog>();
            if (!component) component = c.GetComponentInParent<Pickable>();
            if (!component) component = c.GetComponentInParent<Destructible>();
            if (!component) component = c.GetComponentInParent<MineRock>();
            if (!component) component = c.GetComponentInParent<MineRock5>();
            return component ? component.gameObject : null;
        }

        private void Fade(float dt)
        {
            if (mpb == null) mpb = new MaterialPropertyBlock();
            Color frost = HufsaConfig.FrostColor.Value;
            float strength = HufsaConfig.FrostStrength.Value;

            // Start tracking any newly targeted renderer along with its original colours.
            foreach (var r in targets.Keys)
            {
                if (!r || entries.ContainsKey(r)) continue;
                entries[r] = new Entry { BaseColors = ReadBaseColors(r) };
            }

            removeBuffer.Clear();
            foreach (var kv in entries)
            {
                Renderer r = kv.Key;
                Entry e = kv.Value;
                if (!r)
                {
                    removeBuffer.Add(r);
                    continue;
                }

                // A renderer no longer targeted heads toward 0.
                float target = targets.TryGetValue(r, out float t) ? t : 0f;
                // A settled, nonzero entry needs no rewrite, while entries heading to 0 keep
                // moving until they are removed.
                if (Mathf.Approximately(e.Amount, target) && target > 0f) continue;

                e.Amount = Mathf.MoveTowards(e.Amount, target, dt / FadeSeconds);
                if (e.Amount <= 0f)
                {
                    Restore(r, e);
                    removeBuffer.Add(r);
                    continue;
                }

                for (int i = 0; i < e.BaseColors.Length; i++)
                {
                    // Cleared per slot so each index carries only its own _Color; with Amount 0.5
                    // and strength 0.6, the base colour moves 30% of the way toward the frost
                    // colour.
                    mpb.Clear();
                    mpb.SetColor(ColorId, Color.Lerp(e.BaseColors[i], frost, e.Amount * strength));
                    r.SetPropertyBlock(mpb, i);
                }
            }
            // Removal is deferred because a Dictionary cannot be changed while it is being
            // enumerated.
            foreach (var r in removeBuffer) entries.Remove(r);
        }

        private static Color[] ReadBaseColors(Renderer r)
        {
            Material[] mats = r.sharedMaterials;
            Color[] c = new Color[mats.Length];
            for (int i = 0; i < mats.Length; i++)
                c[i] = mats[i] && mats[i].HasProperty(ColorId) ? mats[i].GetColor(ColorId) : Color.white;
            return c;
        }

        private void Restore(Renderer r, Entry e)
        {
            mpb.Clear();
            // Setting an empty block on each slot drops the override, so the material's own colour
            // shows again.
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
