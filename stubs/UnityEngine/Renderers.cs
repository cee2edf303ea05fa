// Stand-in for Unity's renderers (Renderer, MeshRenderer, SkinnedMeshRenderer,
// ParticleSystemRenderer), LODGroup, MaterialPropertyBlock and UnityEngine.Rendering's enums.
// A renderer keeps its materials and per-material property blocks; .material gives the
// renderer its own copy once. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    /// <summary>Property overrides applied per renderer (colours and vectors share one table, as in Unity).</summary>
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Vector4> m_Vectors = new Dictionary<int, Vector4>();
        private readonly Dictionary<int, Texture> m_Textures = new Dictionary<int, Texture>();

        public bool isEmpty => m_Vectors.Count == 0 && m_Textures.Count == 0;

        public void Clear()
        {
            m_Vectors.Clear();
            m_Textures.Clear();
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Vectors[nameID] = new Vector4(value.r, value.g, value.b, value.a);

        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_Vectors.TryGetValue(nameID, out Vector4 v) ? v : Vector4.zero;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Clear();
            foreach (var kv in other.m_Vectors) m_Vectors[kv.Key] = kv.Value;
            foreach (var kv in other.m_Textures) m_Textures[kv.Key] = kv.Value;
        }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] private bool m_ReceiveShadows = true;

        // Materials this renderer copied for itself through .material.
        private readonly HashSet<Material> m_Owned = new HashSet<Material>();
        // Property blocks by material index; -1 is the block for the whole renderer.
        private readonly Dictionary<int, MaterialPropertyBlock> m_Blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public ShadowCastingMode shadowCastingMode
        {
            get { return m_CastShadows; }
            set { m_CastShadows = value; }
        }

        public bool receiveShadows
        {
            get { return m_ReceiveShadows; }
            set { m_ReceiveShadows = value; }
        }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        /// <summary>The first material, copied for this renderer the first time it is asked for.</summary>
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0 || m_Materials[0] == null) return null;
                m_Materials[0] = Own(m_Materials[0]);
                return m_Materials[0];
            }
            set
            {
                sharedMaterial = value;
                if (value != null) m_Owned.Add(value);
            }
        }

        private Material Own(Material m)
        {
            if (m_Owned.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            m_Owned.Add(copy);
            return copy;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            SetBlock(-1, properties);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            SetBlock(materialIndex, properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            GetBlock(-1, dest);
        }

        public bool HasPropertyBlock()
        {
            foreach (MaterialPropertyBlock b in m_Blocks.Values) if (!b.isEmpty) return true;
            return false;
        }

        private void SetBlock(int index, MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty)
            {
                m_Blocks.Remove(index);
                return;
            }
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            m_Blocks[index] = copy;
        }

        private void GetBlock(int index, MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            if (m_Blocks.TryGetValue(index, out MaterialPropertyBlock b)) dest.CopyFrom(b);
            else dest.Clear();
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private Transform[] m_Bones = new Transform[0];
        [SerializeField] private Transform m_RootBone;

        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; } }
        public Transform[] bones { get { return (Transform[])m_Bones.Clone(); } set { m_Bones = value ?? new Transform[0]; } }
        public Transform rootBone { get { return m_RootBone; } set { m_RootBone = value; } }
    }

    /// <summary>Added together with every ParticleSystem.</summary>
    public class ParticleSystemRenderer : Renderer
    {
    }

    /// <summary>
    /// Empty in this stub; Unity's LODGroup keeps its LOD levels and settings (GetLODs, SetLODs,
    /// size, enabled), none of which exist here.
    /// </summary>
    public class LODGroup : Component
    {
    }
}
