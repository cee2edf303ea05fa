// Stand-in for Unity's Instantiate: clones a GameObject hierarchy (or a ScriptableObject / asset) with the fields
// Unity would serialize, pointing references inside the copied hierarchy at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private const int MaxDepth = 10;
        private const BindingFlags DeclaredFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<Type, FieldInfo[]> s_serializedFields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> s_plainValue = new Dictionary<Type, bool>();

        /// <summary>
        /// pose set: the clone's root goes there in world space. Otherwise with a parent: instantiateInWorldSpace keeps the
        /// original's world pose, else its local values; without a parent the original's world position and rotation.
        /// </summary>
        internal static Object Clone(Object original, Transform parent, bool instantiateInWorldSpace, (Vector3 pos, Quaternion rot)? pose)
        {
            if (!original)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            if (!parent)
            {
                parent = null;
            }
            GameObject sourceGo = original as GameObject ?? (original as Component)?.m_coreGameObject;
            if (sourceGo is null)
            {
                return CloneAsset(original);
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(sourceGo, map);
            root.name = sourceGo.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component src && !(src is Transform))
                {
                    CopySerializedFields(src, pair.Value, typeof(Component), map, 0);
                }
            }

            Transform st = sourceGo.transform;
            Transform rt = root.transform;
            if (!(parent is null))
            {
                rt.m_coreParent = parent;
                parent.m_coreChildren.Add(rt);
            }
            if (pose.HasValue)
            {
                rt.position = pose.Value.pos;
                rt.rotation = pose.Value.rot;
            }
            else if (parent is null || instantiateInWorldSpace)
            {
                rt.position = st.position;
                rt.rotation = st.rotation;
                if (!(parent is null))
                {
                    Vector3 ps = parent.lossyScale;
                    Vector3 ws = st.lossyScale;
                    rt.localScale = new Vector3(ps.x != 0f ? ws.x / ps.x : 0f, ps.y != 0f ? ws.y / ps.y : 0f, ps.z != 0f ? ws.z / ps.z : 0f);
                }
            }

            Lifecycle.ActivateTree(root);
            return map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name);
            go.m_coreActiveSelf = src.m_coreActiveSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in src.m_coreComponents)
            {
                if (c is Transform || c.m_coreDestroyed)
                {
                    continue;
                }
                map[c] = go.AddComponentUnawake(c.GetType());
            }
            foreach (Transform child in src.transform.m_coreChildren)
            {
                if (child.m_coreDestroyed)
                {
                    continue;
                }
                GameObject copy = CloneTree(child.m_coreGameObject, map);
                copy.transform.m_coreParent = go.transform;
                go.transform.m_coreChildren.Add(copy.transform);
            }
            return go;
        }

        private static Object CloneAsset(Object original)
        {
            Type type = original.GetType();
            if (original is ScriptableObject)
            {
                var so = (ScriptableObject)Activator.CreateInstance(type, true);
                var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance) { [original] = so };
                CopySerializedFields(original, so, typeof(ScriptableObject), map, 0);
                so.name = original.name + "(Clone)";
                Lifecycle.WakeScriptable(so);
                return so;
            }

            // Engine assets (meshes, materials, ...): all their state is copied, containers into new containers.
            var copy = (Object)RuntimeHelpers.GetUninitializedObject(type);
            for (Type t = type; t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(DeclaredFields))
                {
                    object v = f.GetValue(original);
                    if (v is Array arr)
                    {
                        v = arr.Clone();
                    }
                    else if (v is IList list && IsList(f.FieldType))
                    {
                        v = Activator.CreateInstance(v.GetType(), list);
                    }
                    f.SetValue(copy, v);
                }
            }
            copy.CoreRegister();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        // Fields of the types from the object's own type down to (not including) stopAt.
        private static void CopySerializedFields(object src, object dst, Type stopAt, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in SerializedFields(src.GetType(), stopAt))
            {
                if (TryCopy(f.GetValue(src), f.FieldType, map, depth, out object copy))
                {
                    f.SetValue(dst, copy);
                }
            }
        }

        private static FieldInfo[] SerializedFields(Type type, Type stopAt)
        {
            if (!s_serializedFields.TryGetValue(type, out FieldInfo[] fields))
            {
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != stopAt && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(DeclaredFields))
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false))
                        {
                            continue;
                        }
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && IsSerializable(f.FieldType))
                        {
                            list.Add(f);
                        }
                    }
                }
                fields = list.ToArray();
                s_serializedFields[type] = fields;
            }
            return fields;
        }

        // Primitives, enums and structs made only of those: copying the value copies everything.
        private static bool IsPlainValue(Type t)
        {
            if (!t.IsValueType)
            {
                return false;
            }
            if (!s_plainValue.TryGetValue(t, out bool plain))
            {
                plain = true;
                if (!t.IsPrimitive && !t.IsEnum)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (f.FieldType == t || !IsPlainValue(f.FieldType))
                        {
                            plain = false;
                            break;
                        }
                    }
                }
                s_plainValue[t] = plain;
            }
            return plain;
        }

        private static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        /// <summary>Types Unity would store: primitives, enums, strings, structs, engine objects, arrays and List&lt;T&gt; of those, [Serializable] classes.</summary>
        private static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal))
            {
                return true;
            }
            if (typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            // This stub accepts an array or List whose element is itself an array or List, but
            // Unity does not serialize nested containers such as int[][] or List<int[]>.
            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
            }
            if (IsList(t))
            {
                return IsSerializable(t.GetGenericArguments()[0]);
            }
            // This stub treats any struct except Nullable as stored, while Unity stores only its
            // own built-in structs and structs marked [Serializable].
            if (t.IsValueType)
            {
                return !t.IsGenericType || Nullable.GetUnderlyingType(t) == null;
            }
            if (t.IsInterface || typeof(Delegate).IsAssignableFrom(t) || t.Assembly == typeof(object).Assembly || t.IsGenericTypeDefinition)
            {
                return false;
            }
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        private static bool TryCopy(object value, Type declared, Dictionary<Object, Object> map, int depth, out object copy)
        {
            copy = null;
            // In this stub a null value stays null in the clone whatever its type, whereas Unity's
            // copy turns a null array, List or [Serializable] class field into an empty or default
            // instance.
            if (value == null)
            {
                return true;
            }
            if (value is Object o)
            {
                copy = map.TryGetValue(o, out Object mapped) ? mapped : o;
                return true;
            }
            Type type = value.GetType();
            if (value is string || IsPlainValue(type))
            {
                copy = value;
                return true;
            }
            if (value is Array arr)
            {
                if (IsPlainValue(type.GetElementType()))
                {
                    copy = arr.Clone();
                    return true;
                }
                Type element = declared.IsArray ? declared.GetElementType() : type.GetElementType();
                Array result = Array.CreateInstance(type.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++)
                {
                    if (TryCopy(arr.GetValue(i), element, map, depth + 1, out object item))
                    {
                        result.SetValue(item, i);
                    }
                }
                copy = result;
                return true;
            }
            if (IsList(type))
            {
                Type element = type.GetGenericArguments()[0];
                var result = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    TryCopy(item, element, map, depth + 1, out object itemCopy);
                    result.Add(itemCopy);
                }
                copy = result;
                return true;
            }
            if (depth >= MaxDepth)
            {
                return true;
            }
            if (type.IsValueType)
            {
                // The boxed value is already a copy; only reference-holding fields need a deeper copy.
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!IsPlainValue(f.FieldType) && IsSerializable(f.FieldType)
                        && TryCopy(f.GetValue(value), f.FieldType, map, depth + 1, out object inner))
                    {
                        f.SetValue(value, inner);
                    }
                }
                copy = value;
                return true;
            }
            if (!IsSerializable(type))
            {
                return false;
            }
            object instance = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            CopySerializedFields(value, instance, typeof(object), map, depth + 1);
            copy = instance;
            return true;
        }
    }
}
