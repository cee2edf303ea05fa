// Stand-in for Unity's Animator: a list of controller parameters (declared by the world through
// AddParameter, as the controller asset would) with their current values; Set*/Get* work only
// on declared parameters of the right type (others log a warning, as Unity does), triggers stay
// set until ResetTrigger or Rebind, Rebind restores the defaults, Update(dt) advances the
// animator's playback time at its speed. No poses are evaluated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2,
    }

    [Serializable]
    public class AnimatorControllerParameter
    {
        [SerializeField] internal string m_Name = "";
        [SerializeField] internal AnimatorControllerParameterType m_Type = AnimatorControllerParameterType.Float;
        [SerializeField] internal float m_DefaultFloat;
        [SerializeField] internal int m_DefaultInt;
        [SerializeField] internal bool m_DefaultBool;

        public string name { get { return m_Name; } set { m_Name = value ?? ""; } }
        public int nameHash => Animator.StringToHash(m_Name);
        public AnimatorControllerParameterType type { get { return m_Type; } set { m_Type = value; } }
        public float defaultFloat { get { return m_DefaultFloat; } set { m_DefaultFloat = value; } }
        public int defaultInt { get { return m_DefaultInt; } set { m_DefaultInt = value; } }
        public bool defaultBool { get { return m_DefaultBool; } set { m_DefaultBool = value; } }
    }

    public class Animator : Behaviour
    {
        [SerializeField] private List<AnimatorControllerParameter> m_Parameters = new List<AnimatorControllerParameter>();
        [SerializeField] private float m_Speed = 1f;
        [SerializeField] private AnimatorCullingMode m_CullingMode = AnimatorCullingMode.AlwaysAnimate;
        [SerializeField] private bool m_ApplyRootMotion;

        // Current values by parameter name (floats, ints and bools/triggers share one table).
        private readonly Dictionary<string, float> m_Values = new Dictionary<string, float>();
        private float m_PlaybackTime;

        public float speed { get { return m_Speed; } set { m_Speed = value; } }
        public AnimatorCullingMode cullingMode { get { return m_CullingMode; } set { m_CullingMode = value; } }
        public bool applyRootMotion { get { return m_ApplyRootMotion; } set { m_ApplyRootMotion = value; } }

        /// <summary>Seconds of animation played through Update (scaled by speed).</summary>
        public float playbackTime => m_PlaybackTime;

        public AnimatorControllerParameter[] parameters => m_Parameters.ToArray();
        public int parameterCount => m_Parameters.Count;

        public static int StringToHash(string name)
        {
            // A stable 32-bit FNV-1a hash of the name.
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") h = (h ^ c) * 16777619;
                return (int)h;
            }
        }

        /// <summary>Stand-in helper: declares a parameter as the controller asset would.</summary>
        public AnimatorControllerParameter AddParameter(string name, AnimatorControllerParameterType type)
        {
            var p = new AnimatorControllerParameter { name = name, type = type };
            m_Parameters.RemoveAll(x => x.m_Name == name);
            m_Parameters.Add(p);
            m_Values.Remove(name);
            return p;
        }

        public AnimatorControllerParameter GetParameter(int index) => m_Parameters[index];

        public void SetFloat(string name, float value) => Set(name, AnimatorControllerParameterType.Float, value);
        public void SetFloat(int id, float value) => SetFloat(NameOf(id), value);
        public float GetFloat(string name) => Get(name, AnimatorControllerParameterType.Float);
        public float GetFloat(int id) => GetFloat(NameOf(id));

        public void SetInteger(string name, int value) => Set(name, AnimatorControllerParameterType.Int, value);
        public void SetInteger(int id, int value) => SetInteger(NameOf(id), value);
        public int GetInteger(string name) => (int)Get(name, AnimatorControllerParameterType.Int);
        public int GetInteger(int id) => GetInteger(NameOf(id));

        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public void SetBool(int id, bool value) => SetBool(NameOf(id), value);
        public bool GetBool(string name) => Get(name, AnimatorControllerParameterType.Bool) != 0f;
        public bool GetBool(int id) => GetBool(NameOf(id));

        public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, 1f);
        public void SetTrigger(int id) => SetTrigger(NameOf(id));
        public void ResetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, 0f);
        public void ResetTrigger(int id) => ResetTrigger(NameOf(id));

        /// <summary>Puts every parameter back to its default and the playback time to zero.</summary>
        public void Rebind()
        {
            m_Values.Clear();
            m_PlaybackTime = 0f;
        }

        /// <summary>Evaluates the animator by deltaTime seconds (at its speed).</summary>
        public void Update(float deltaTime)
        {
            m_PlaybackTime += deltaTime * m_Speed;
        }

        private string NameOf(int id)
        {
            foreach (AnimatorControllerParameter p in m_Parameters)
                if (StringToHash(p.m_Name) == id) return p.m_Name;
            return null;
        }

        private AnimatorControllerParameter Find(string name)
        {
            foreach (AnimatorControllerParameter p in m_Parameters)
                if (p.m_Name == name) return p;
            return null;
        }

        private void Set(string name, AnimatorControllerParameterType type, float value)
        {
            AnimatorControllerParameter p = Find(name);
            bool boolLike = type == AnimatorControllerParameterType.Bool || type == AnimatorControllerParameterType.Trigger;
            bool pBoolLike = p != null && (p.m_Type == AnimatorControllerParameterType.Bool || p.m_Type == AnimatorControllerParameterType.Trigger);
            if (p == null || (p.m_Type != type && !(boolLike && pBoolLike)))
            {
                Debug.LogWarning("Parameter '" + name + "' does not exist.");
                return;
            }
            m_Values[name] = value;
        }

        private float Get(string name, AnimatorControllerParameterType type)
        {
            AnimatorControllerParameter p = Find(name);
            if (p == null)
            {
                Debug.LogWarning("Parameter '" + name + "' does not exist.");
                return 0f;
            }
            if (m_Values.TryGetValue(name, out float v)) return v;
            switch (p.m_Type)
            {
                case AnimatorControllerParameterType.Float: return p.m_DefaultFloat;
                case AnimatorControllerParameterType.Int: return p.m_DefaultInt;
                default: return p.m_DefaultBool ? 1f : 0f;
            }
        }
    }
}
