// Stand-in for Unity's Transform: parent/children hierarchy, local and world position/rotation/scale, path lookup.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform m_coreParent;
        internal readonly List<Transform> m_coreChildren = new List<Transform>();
        private Vector3 m_localPosition = Vector3.zero;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        internal Transform()
        {
        }

        // ---- local ----

        public Vector3 localPosition
        {
            get => m_localPosition;
            set => m_localPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_localRotation;
            set => m_localRotation = value.normalized;
        }

        public Vector3 localScale
        {
            get => m_localScale;
            set => m_localScale = value;
        }

        // ---- world ----

        public Vector3 position
        {
            get => m_coreParent is null ? m_localPosition : m_coreParent.TransformPoint(m_localPosition);
            set => m_localPosition = m_coreParent is null ? value : m_coreParent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_coreParent is null ? m_localRotation : m_coreParent.rotation * m_localRotation;
            set => m_localRotation = (m_coreParent is null ? value : Quaternion.Inverse(m_coreParent.rotation) * value).normalized;
        }

        /// <summary>World scale as the product of the local scales up the chain (exact without skew).</summary>
        public Vector3 lossyScale => m_coreParent is null ? m_localScale : Vector3.Scale(m_coreParent.lossyScale, m_localScale);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        // ---- conversions ----

        /// <summary>Local point to world: scale, rotate, translate, then the same for each parent.</summary>
        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
            return m_coreParent is null ? p : m_coreParent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_coreParent is null ? position : m_coreParent.InverseTransformPoint(position);
            p = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return DivideByScale(p, m_localScale);
        }

        /// <summary>Direction to world: rotation only.</summary>
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        private static Vector3 DivideByScale(Vector3 v, Vector3 s)
        {
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }

        // ---- hierarchy ----

        public Transform parent
        {
            get => m_coreParent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (!(t.m_coreParent is null))
                {
                    t = t.m_coreParent;
                }
                return t;
            }
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; !(t is null); t = t.m_coreParent)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves this transform under <paramref name="p"/> (null: the scene root). With worldPositionStays the world
        /// position, rotation and scale are kept, otherwise the local values are.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is not null && p.m_coreDestroyed)
            {
                p = null;
            }
            if (ReferenceEquals(p, m_coreParent))
            {
                return;
            }
            if (p is not null && p.IsChildOf(this))
            {
                Debug.LogError("SetParent: cannot parent '" + name + "' under its own child '" + p.name + "'.");
                return;
            }
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = m_coreGameObject.activeInHierarchy;

            m_coreParent?.m_coreChildren.Remove(this);
            m_coreParent = p;
            p?.m_coreChildren.Add(this);

            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                m_localScale = p is null ? worldScale : DivideByScale(worldScale, p.lossyScale);
            }
            Lifecycle.HierarchyActivityChanged(m_coreGameObject, wasActive);
        }

        /// <summary>Finds a descendant by a "child/grandchild" path of names, one level per segment.</summary>
        public Transform Find(string n)
        {
            if (n == null)
            {
                throw new ArgumentNullException(nameof(n));
            }
            Transform current = this;
            foreach (string segment in n.Split('/'))
            {
                if (segment.Length == 0)
                {
                    continue;
                }
                Transform next = null;
                foreach (Transform child in current.m_coreChildren)
                {
                    if (child.name == segment)
                    {
                        next = child;
                        break;
                    }
                }
                if (next is null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        /// <summary>Children in order (a snapshot, so changes while looping are safe).</summary>
        public IEnumerator GetEnumerator() => m_coreChildren.ToArray().GetEnumerator();
    }
}
