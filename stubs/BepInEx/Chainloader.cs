// Stand-in for BepInEx's chain loader: finds the plugin types in an assembly and adds each as a
// component of one manager object, checking hard dependencies first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        private static readonly Dictionary<string, BaseUnityPlugin> loaded = new Dictionary<string, BaseUnityPlugin>();

        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Adds every concrete BaseUnityPlugin type with [BepInPlugin] in the assembly to the
        /// "BepInEx_Manager" object (made once, again after it was destroyed) and returns the new
        /// plugins. A plugin whose hard dependency is neither loaded, in the same assembly nor
        /// Jotunn (always present here) is skipped, as is a GUID that is already loaded.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                loaded.Clear();
            }

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            var found = types
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (type: t, meta: t.GetCustomAttribute<BepInPlugin>()))
                .Where(p => p.meta != null)
                .ToList();

            var known = new HashSet<string>(loaded.Keys) { Jotunn.Main.ModGuid };
            known.UnionWith(found.Select(p => p.meta.GUID));

            var result = new List<BaseUnityPlugin>();
            foreach (var (type, meta) in found)
            {
                string title = "[" + meta.Name + " " + meta.Version + "]";
                if (loaded.ContainsKey(meta.GUID))
                {
                    log.LogWarning("Skipping " + title + ": a plugin with GUID " + meta.GUID + " is already loaded");
                    continue;
                }
                string[] missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !known.Contains(d.DependencyGUID))
                    .Select(d => d.DependencyGUID)
                    .ToArray();
                if (missing.Length > 0)
                {
                    log.LogError("Could not load " + title + " because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }

                log.LogInfo("Loading " + title);
                try
                {
                    var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                    loaded[meta.GUID] = plugin;
                    result.Add(plugin);
                }
                catch (Exception e)
                {
                    log.LogError("Error loading " + title + ": " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
            return result;
        }
    }
}
