// Stand-in for Unity's Transform: parent/children hierarchy, local and world position/rotation/scale, path lookup.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }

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

        public Vector3 localEulerAngles
        {
            get => m_localRotation.eulerAngles;
            set => m_localRotation = Quaternion.Euler(value);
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

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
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

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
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

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        /// <summary>Vector to world: scale and rotation, no translation.</summary>
        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = m_localRotation * Vector3.Scale(m_localScale, vector);
            return m_coreParent is null ? v : m_coreParent.TransformVector(v);
        }

        private static Vector3 DivideByScale(Vector3 v, Vector3 s)
        {
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-12f)
            {
                rotation = Quaternion.LookRotation(dir, worldUp);
            }
        }

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self)
            {
                localRotation = m_localRotation * q;
            }
            else
            {
                rotation = q * rotation;
            }
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self)
        {
            Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self)
            {
                localRotation = m_localRotation * Quaternion.AngleAxis(angle, axis);
            }
            else
            {
                rotation = Quaternion.AngleAxis(angle, axis) * rotation;
            }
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

        public int childCount => m_coreChildren.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_coreChildren.Count)
            {
                throw new UnityException("Transform child out of bounds");
            }
            return m_coreChildren[index];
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

        public void SetParent(Transform parent) => SetParent(parent, true);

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
