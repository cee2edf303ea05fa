// Stand-in for Unity's Animator: a list of controller parameters (declared by the world through
// AddParameter, as the controller asset would) with their current values; Set* work only
// on declared parameters of the right type (others log a warning, as Unity does), triggers stay
// set until Rebind, Rebind restores the defaults, Update(dt) advances the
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

        public string name { get { return m_Name; } set { m_Name = value ?? ""; } }
        public AnimatorControllerParameterType type { get { return m_Type; } set { m_Type = value; } }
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

        public AnimatorCullingMode cullingMode { get { return m_CullingMode; } set { m_CullingMode = value; } }
        public bool applyRootMotion { get { return m_ApplyRootMotion; } set { m_ApplyRootMotion = value; } }

        public AnimatorControllerParameter[] parameters => m_Parameters.ToArray();

        /// <summary>Stand-in helper: declares a parameter as the controller asset would.</summary>
        public AnimatorControllerParameter AddParameter(string name, AnimatorControllerParameterType type)
        {
            var p = new AnimatorControllerParameter { name = name, type = type };
            m_Parameters.RemoveAll(x => x.m_Name == name);
            m_Parameters.Add(p);
            m_Values.Remove(name);
            return p;
        }

        public void SetFloat(string name, float value) => Set(name, AnimatorControllerParameterType.Float, value);

        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value ? 1f : 0f);

        public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, 1f);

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
    }
}
