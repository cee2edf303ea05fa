/*
 * Switches a group of renderers between a lit material copied from the first renderer and a
 * sprite-shader material whose alpha follows the reveal amount. Set takes a value from 0 to 1.
 * Near 0 the renderers are disabled, near 1 they use the lit copy, and in between they use the
 * transparent material dimmed to ambient light. The owner must call Destroy to free both
 * materials.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hufsa
{
    /// <summary>
    /// Fades a set of renderers in and out by swapping between their lit material and a
    /// transparent sprite copy tinted by the ambient light.
    /// </summary>
    internal class RevealFader
    {
        private readonly List<Renderer> renderers;
        public readonly Material Lit;
        private readonly Material see;
        private Material current;
        private bool shown = true;

        public RevealFader(List<Renderer> renderers)
        {
            this.renderers = renderers;
            // With no renderers or a null first one, Lit stays null and Set does nothing.
            if (renderers.Count == 0 || !renderers[0]) return;
            Lit = new Material(renderers[0].sharedMaterial);
            if (HufsaPrefabs.SpriteShader)
            {
                see = new Material(HufsaPrefabs.SpriteShader)
                {
                    mainTexture = Lit.HasProperty("_MainTex") ? Lit.mainTexture : null
                };
            }
            Use(Lit);
        }

        public void Set(float k)
        {
            if (!Lit) return;
            bool visible = k > 0.01f;
            if (visible != shown)
            {
                foreach (Renderer r in renderers)
                    if (r) r.enabled = visible;
                shown = visible;
            }
            if (!visible) return;

            if (k >= 0.99f || !see)
            {
                Use(Lit);
                return;
            }

            Color baseColor = Lit.HasProperty("_Color") ? Lit.color : Color.white;
            // Ambient brightness is scaled by 1.5 and clamped: a brightest channel of 0.4 gives
            // 0.6, and darkness never drops it below 0.15.
            float light = Mathf.Clamp(RenderSettings.ambientLight.maxColorComponent * 1.5f, 0.15f, 1f);
            see.color = new Color(baseColor.r * light, baseColor.g * light, baseColor.b * light, k);
            Use(see);
        }

        private void Use(Material m)
        {
            // Skips reassigning the same material to every renderer each frame.
            if (current == m) return;
            foreach (Renderer r in renderers)
                if (r) r.sharedMaterial = m;
            current = m;
        }

        public void Destroy()
        {
            if (Lit) Object.Destroy(Lit);
            if (see) Object.Destroy(see);
        }
    }
}
