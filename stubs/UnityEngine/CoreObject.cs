// Stand-in for Unity's Object: base of everything the engine owns; null semantics for destroyed objects,
// Destroy/DestroyImmediate, Instantiate, FindObjectsOfType.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        private static int s_nextInstanceId;

        // Every live object in creation order; destroyed ones are dropped lazily.
        private static readonly List<Object> s_live = new List<Object>();
        private static int s_deadInLive;

        private int m_coreInstanceId;
        private string m_coreName = "";
        internal bool m_coreDestroyed;
        internal bool m_coreDestroying;

        public Object()
        {
            CoreRegister();
        }

        internal void CoreRegister()
        {
            m_coreInstanceId = ++s_nextInstanceId;
            m_coreDestroyed = false;
            m_coreDestroying = false;
            s_live.Add(this);
        }

        /// <summary>Components share their GameObject's name.</summary>
        public string name
        {
            get => this is Component c ? (c.m_coreGameObject is null ? m_coreName : c.m_coreGameObject.m_coreName) : m_coreName;
            set
            {
                if (this is Component c && !(c.m_coreGameObject is null))
                {
                    c.m_coreGameObject.m_coreName = value ?? "";
                }
                else
                {
                    m_coreName = value ?? "";
                }
            }
        }

        public int GetInstanceID() => m_coreInstanceId;

        // ---- null semantics ----

        private static bool IsNullOrDestroyed(Object o) => o is null || o.m_coreDestroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xDead = IsNullOrDestroyed(x);
            bool yDead = IsNullOrDestroyed(y);
            if (xDead || yDead)
            {
                // Two different objects that are both destroyed compare equal here, because only
                // the dead checks decide. Unity compares two non-null references by instance ID,
                // so it reports them as unequal.
                return xDead && yDead;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNullOrDestroyed(exists);

        public override bool Equals(object other)
        {
            if (other is Object o)
            {
                return this == o;
            }
            return other is null && m_coreDestroyed;
        }

        public override int GetHashCode() => m_coreInstanceId;

        public override string ToString() => IsNullOrDestroyed(this) ? "null" : name + " (" + GetType().FullName + ")";

        // ---- lookup ----

        private static void CoreCompactLive()
        {
            if (s_deadInLive > 64 && s_deadInLive * 2 > s_live.Count)
            {
                s_live.RemoveAll(o => o.m_coreDestroyed);
                s_deadInLive = 0;
            }
        }

        internal void CoreMarkDestroyed()
        {
            if (!m_coreDestroyed)
            {
                m_coreDestroyed = true;
                s_deadInLive++;
            }
        }

        /// <summary>
        /// Live objects of type T. Components (and GameObjects) count only when their GameObject is active in the
        /// hierarchy, unless includeInactive; other objects (assets, ScriptableObjects) always count.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            CoreCompactLive();
            var found = new List<T>();
            for (int i = 0; i < s_live.Count; i++)
            {
                if (s_live[i] is T t && !t.m_coreDestroyed && (includeInactive || IsActiveForFind(t)))
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        private static bool IsActiveForFind(Object o)
        {
            if (o is Component c)
            {
                return !(c.m_coreGameObject is null) && c.m_coreGameObject.activeInHierarchy;
            }
            if (o is GameObject go)
            {
                return go.activeInHierarchy;
            }
            return true;
        }

        // ---- destruction ----

        /// <summary>Destroys the object at the end of the current frame, or <paramref name="t"/> seconds later.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNullOrDestroyed(obj))
            {
                return;
            }
            EngineLoop.QueueDestroy(obj, t);
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroys the object now: OnDisable/OnDestroy run and the object compares equal to null afterwards.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (IsNullOrDestroyed(obj))
            {
                return;
            }
            Lifecycle.DestroyNow(obj);
        }

        // ---- cloning ----

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null);

        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return Cloner.Clone(original, parent, instantiateInWorldSpace, null);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Cloner.Clone(original, null, true, (position, rotation));
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Instantiate((Object)original, parent, worldPositionStays);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation);
        }
    }
}
