// Stand-in for Unity's Shader and Material. Shader.Find knows a small table of shader names with
// their properties (type and default value); unknown names give null. A material stores colours,
// floats, vectors and textures by property id, starts from its shader's defaults, answers
// HasProperty only for its shader's properties, and keeps keywords and the render queue.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        internal enum PropType { Color, Float, Vector, Texture }

        internal struct PropDef
        {
            public string Name;
            public PropType Type;
            public Vector4 Default;        // colour/vector/float (x) default
        }

        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly List<string> s_IdNames = new List<string>();
        private static readonly Dictionary<string, Shader> s_Known = new Dictionary<string, Shader>();

        internal readonly PropDef[] Properties;
        private readonly HashSet<int> m_Ids = new HashSet<int>();
        private readonly int m_Queue;

        private Shader(string shaderName, int queue, PropDef[] props)
        {
            name = shaderName;
            m_Queue = queue;
            Properties = props;
            foreach (PropDef p in props) m_Ids.Add(PropertyToID(p.Name));
        }

        internal bool Has(int id) => m_Ids.Contains(id);

        /// <summary>A stable id per property name, shared by materials and property blocks.</summary>
        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (!s_Ids.TryGetValue(name, out int id))
            {
                id = s_IdNames.Count + 1;
                s_Ids[name] = id;
                s_IdNames.Add(name);
            }
            return id;
        }

        /// <summary>The shader of that name, or null when no such shader exists.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (s_Known)
            {
                if (s_Known.TryGetValue(name, out Shader known) && known != null) return known;
                Shader made = Build(name);
                if (made != null) s_Known[name] = made;
                return made;
            }
        }

        private static PropDef C(string n, Color c) => new PropDef { Name = n, Type = PropType.Color, Default = new Vector4(c.r, c.g, c.b, c.a) };
        private static PropDef F(string n, float f) => new PropDef { Name = n, Type = PropType.Float, Default = new Vector4(f, 0f, 0f, 0f) };
        private static PropDef T(string n) => new PropDef { Name = n, Type = PropType.Texture };

        // The shaders this world has: Unity's built-ins the mod asks for and the game's creature shader.
        private static Shader Build(string name)
        {
            // Only these five names resolve in this stub. Unity's Shader.Find also finds any other
            // shader that is included in the build.
            switch (name)
            {
                case "Standard":
                    return new Shader(name, 2000, new[]
                    {
                        C("_Color", Color.white), T("_MainTex"), F("_Cutoff", 0.5f),
                        F("_Glossiness", 0.5f), F("_Metallic", 0f), T("_BumpMap"), F("_BumpScale", 1f),
                        C("_EmissionColor", Color.black), T("_EmissionMap"),
                    });
                case "Custom/Creature":
                    return new Shader(name, 2000, new[]
                    {
                        C("_Color", Color.white), T("_MainTex"), T("_BumpMap"),
                        C("_EmissionColor", Color.black), F("_Glossiness", 0.5f), F("_Metallic", 0f),
                    });
                case "Sprites/Default":
                    return new Shader(name, 3000, new[] { T("_MainTex"), C("_Color", Color.white) });
                case "Unlit/Color":
                    return new Shader(name, 2000, new[] { C("_Color", Color.white) });
                case "Unlit/Texture":
                    return new Shader(name, 2000, new[] { T("_MainTex") });
                default:
                    return null;
            }
        }
    }

    public class Material : Object
    {
        private Shader m_Shader;
        private readonly Dictionary<int, Vector4> m_Vectors = new Dictionary<int, Vector4>();   // colours, vectors, floats (x)
        private readonly Dictionary<int, Texture> m_Textures = new Dictionary<int, Texture>();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Material needs a shader.");
            m_Shader = shader;
            name = "";
            ApplyDefaults(shader);
        }

        /// <summary>A copy of source: shader, every property value, keywords and render queue.</summary>
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            name = source.name;
            CopyPropertiesFrom(source);
        }

        public Shader shader
        {
            get { return m_Shader; }
            set
            {
                if (value == null) return;
                m_Shader = value;
                // Properties the new shader has but this material never had start at their defaults.
                foreach (Shader.PropDef p in value.Properties)
                {
                    int id = Shader.PropertyToID(p.Name);
                    if (!m_Vectors.ContainsKey(id) && !m_Textures.ContainsKey(id)) SetDefault(p, id);
                }
            }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public bool HasProperty(string name) => m_Shader != null && m_Shader.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_Shader != null && m_Shader.Has(nameID);

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Vectors[nameID] = new Vector4(value.r, value.g, value.b, value.a);

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID)
        {
            // An id with no stored value reads as zero (transparent black) here, with no message.
            // Unity logs an error when the material's shader lacks the property being read.
            Vector4 v = m_Vectors.TryGetValue(nameID, out Vector4 found) ? found : Vector4.zero;
            return new Color(v.x, v.y, v.z, v.w);
        }

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Vectors[nameID] = new Vector4(value, 0f, 0f, 0f);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        /// <summary>
        /// As with colours, an id with no stored value gives 0 silently here, whereas Unity logs an
        /// error when the shader lacks the property.
        /// </summary>
        public float GetFloat(int nameID) => m_Vectors.TryGetValue(nameID, out Vector4 v) ? v.x : 0f;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Textures.TryGetValue(nameID, out Texture t) ? t : null;

        private void CopyPropertiesFrom(Material source)
        {
            foreach (var kv in source.m_Vectors) m_Vectors[kv.Key] = kv.Value;
            foreach (var kv in source.m_Textures) m_Textures[kv.Key] = kv.Value;
            m_Keywords.Clear();
            foreach (string k in source.m_Keywords) m_Keywords.Add(k);
            m_RenderQueue = source.m_RenderQueue;
        }

        private void ApplyDefaults(Shader shader)
        {
            foreach (Shader.PropDef p in shader.Properties) SetDefault(p, Shader.PropertyToID(p.Name));
        }

        private void SetDefault(Shader.PropDef p, int id)
        {
            // Texture slots start empty (the shader's fallback texture is not reported), as in Unity.
            if (p.Type != Shader.PropType.Texture) m_Vectors[id] = p.Default;
        }
    }
}
