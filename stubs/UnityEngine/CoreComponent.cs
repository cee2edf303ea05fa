// Stand-in for Unity's Component, Behaviour and MonoBehaviour (coroutines), plus ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_coreGameObject;

        // Lifecycle state kept by the engine loop.
        internal bool m_coreAwoken;
        internal bool m_coreEnableSent;
        internal bool m_coreStarted;

        public GameObject gameObject => m_coreGameObject;

        public Transform transform => m_coreGameObject?.transform;

        public bool CompareTag(string tag) => m_coreGameObject.CompareTag(tag);

        public T GetComponent<T>() => m_coreGameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_coreGameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_coreGameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_coreGameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_coreGameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_coreGameObject.GetComponentInParent<T>(false);

        // Whether per-frame and enable messages apply (Behaviours can be switched off).
        internal virtual bool CoreMessagesEnabled => true;
    }

    public partial class Behaviour : Component
    {
        [SerializeField] internal bool m_coreEnabled = true;

        /// <summary>Switching it runs OnEnable/OnDisable when the object is active and awake.</summary>
        public bool enabled
        {
            get => m_coreEnabled;
            set
            {
                if (m_coreEnabled == value)
                {
                    return;
                }
                m_coreEnabled = value;
                if (!m_coreDestroyed && m_coreAwoken && m_coreGameObject != null && m_coreGameObject.activeInHierarchy)
                {
                    if (value)
                    {
                        Lifecycle.Activate(this);
                    }
                    else
                    {
                        Lifecycle.SendDisable(this);
                    }
                }
            }
        }

        public bool isActiveAndEnabled => m_coreEnabled && !m_coreDestroyed && m_coreGameObject != null && m_coreGameObject.activeInHierarchy;

        internal override bool CoreMessagesEnabled => m_coreEnabled;
    }

    public partial class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Runs the routine up to its first yield now, then steps it each frame after Update. Needs an active object.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("StartCoroutine: routine is null");
            }
            if (m_coreDestroyed || m_coreGameObject == null || !m_coreGameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return CoroutineRunner.Start(this, routine);
        }
    }

    public partial class ScriptableObject : Object
    {
        internal bool m_coreEnableSent;

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        /// <summary>Constructs the type and runs its Awake and OnEnable.</summary>
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("CreateInstance: " + type + " is not a ScriptableObject type that can be created.");
                return null;
            }
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.WakeScriptable(so);
            return so;
        }
    }
}
