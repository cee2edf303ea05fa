// Stand-in for Unity's GameObject: named holder of components with a Transform, active state, layer and tag.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_coreComponents = new List<Component>();
        internal bool m_coreActiveSelf = true;
        private Transform m_coreTransform;
        private int m_coreLayer;
        private string m_coreTag = "Untagged";

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_coreTransform = new Transform();
            m_coreTransform.m_coreGameObject = this;
            m_coreComponents.Add(m_coreTransform);
        }

        public Transform transform => m_coreTransform;

        public int layer
        {
            get => m_coreLayer;
            set
            {
                if (value < 0 || value > 31)
                {
                    throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                }
                m_coreLayer = value;
            }
        }

        /// <summary>
        /// This stub accepts any string and turns null or empty into "Untagged", whereas Unity
        /// throws for a tag that is not defined in the project's tag list.
        /// </summary>
        public string tag
        {
            get => m_coreTag;
            set => m_coreTag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public bool CompareTag(string tag) => m_coreTag == tag;

        public bool activeSelf => m_coreActiveSelf;

        /// <summary>Active itself and every parent active.</summary>
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_coreTransform; !(t is null); t = t.m_coreParent)
                {
                    if (!t.m_coreGameObject.m_coreActiveSelf)
                    {
                        return false;
                    }
                }
                return !m_coreDestroyed;
            }
        }

        /// <summary>Turns the object on or off; components are woken/enabled or disabled as the hierarchy's state changes.</summary>
        public void SetActive(bool value)
        {
            if (m_coreDestroyed || m_coreActiveSelf == value)
            {
                return;
            }
            bool before = activeInHierarchy;
            m_coreActiveSelf = value;
            Lifecycle.HierarchyActivityChanged(this, before);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component (after any [RequireComponent] types it lacks); Awake/OnEnable run now if the object is active.</summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType != null && typeof(Component).IsAssignableFrom(componentType))
            {
                foreach (Type required in RequireComponent.RequiredBy(componentType))
                {
                    if (required != componentType && !required.IsAbstract && GetComponent(required) == null)
                    {
                        AddComponent(required);
                    }
                }
            }
            Component c = AddComponentUnawake(componentType);
            if (c != null && activeInHierarchy)
            {
                Lifecycle.Activate(c);
            }
            return c;
        }

        // Constructs and attaches without running any message (used by AddComponent and Instantiate).
        internal Component AddComponentUnawake(Type componentType)
        {
            if (m_coreDestroyed)
            {
                throw new InvalidOperationException("Cannot add a component to a destroyed GameObject.");
            }
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: " + componentType + " is not a component type that can be added.");
                return null;
            }
            if (componentType == typeof(Transform))
            {
                return m_coreTransform;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_coreGameObject = this;
            m_coreComponents.Add(c);
            EngineLoop.RegisterComponent(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_coreComponents)
            {
                if (c is T t && !c.m_coreDestroyed)
                {
                    return t;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_coreComponents)
            {
                if (type.IsInstanceOfType(c) && !c.m_coreDestroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            CollectOwn(list);
            return list.ToArray();
        }

        private void CollectOwn<T>(List<T> into)
        {
            foreach (Component c in m_coreComponents)
            {
                if (c is T t && !c.m_coreDestroyed)
                {
                    into.Add(t);
                }
            }
        }

        /// <summary>Depth first over this object and its children; inactive objects only with includeInactive.</summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return default;
            }
            T own = GetComponent<T>();
            if (own != null)
            {
                return own;
            }
            foreach (Transform child in m_coreTransform.m_coreChildren)
            {
                T found = child.m_coreGameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        private void CollectInChildren<T>(List<T> into, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            CollectOwn(into);
            foreach (Transform child in m_coreTransform.m_coreChildren.ToArray())
            {
                child.m_coreGameObject.CollectInChildren(into, includeInactive);
            }
        }

        /// <summary>This object, then its parents upward; inactive objects only with includeInactive.</summary>
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_coreTransform; !(t is null); t = t.m_coreParent)
            {
                GameObject go = t.m_coreGameObject;
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                T found = go.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }
}
