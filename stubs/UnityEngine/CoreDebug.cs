// Stand-in for Unity's Debug (console logging) and the attributes SerializeField and RequireComponent.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogWarning(object message)
        {
            System.Console.WriteLine("[Warning] " + message);
        }

        public static void LogError(object message)
        {
            System.Console.Error.WriteLine("[Error] " + message);
        }

        public static void LogException(Exception exception)
        {
            System.Console.Error.WriteLine("[Exception] " + exception);
        }
    }

    /// <summary>Makes a non-public field part of what Instantiate copies.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>AddComponent adds the listed component types first; a required component cannot be destroyed while its dependant lives.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        internal static IEnumerable<Type> RequiredBy(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type t in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                {
                    if (t != null)
                    {
                        yield return t;
                    }
                }
            }
        }
    }
}
