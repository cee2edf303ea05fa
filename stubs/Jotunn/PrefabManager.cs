// Stand-in for Jotunn's PrefabManager: makes prefabs (clones of game prefabs, or empty networked
// ones) under an inactive container so none of their Awake methods run, finds prefabs by name and
// registers custom ones with ZNetScene when it wakes (at once when it is already up).
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager instance;
        private static readonly ManualLogSource log = new ManualLogSource("Jotunn");

        private readonly List<GameObject> prefabs = new List<GameObject>();
        private GameObject container;

        public static PrefabManager Instance => instance ??= new PrefabManager();

        /// <summary>Inactive parent of every prefab made here (made again after it was destroyed).</summary>
        private Transform Container
        {
            get
            {
                if (container == null)
                {
                    container = new GameObject("Jotunn_Prefabs");
                    container.SetActive(false);
                }
                return container.transform;
            }
        }

        /// <summary>
        /// A custom prefab by name, else a game prefab from ZNetScene, else an ObjectDB item, else a
        /// prefab made here but not added; null when none has that name.
        /// </summary>
        public GameObject GetPrefab(string name)
        {
            Forget();
            GameObject found = prefabs.FirstOrDefault(p => p.name == name);
            if (found != null)
            {
                return found;
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                if (scene.m_namedPrefabs != null && scene.m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out found) && found != null)
                {
                    return found;
                }
                found = scene.m_prefabs?.FirstOrDefault(p => p != null && p.name == name);
                if (found != null)
                {
                    return found;
                }
            }
            ObjectDB db = ObjectDB.instance;
            found = db != null ? db.m_items?.FirstOrDefault(p => p != null && p.name == name) : null;
            if (found != null)
            {
                return found;
            }
            Transform made = container != null ? container.transform.Find(name) : null;
            return made != null ? made.gameObject : null;
        }

        /// <summary>A copy of the game prefab baseName, called name; not registered until added.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                log.LogWarning("Failed to clone " + baseName + " as " + name + ": no prefab named " + baseName);
                return null;
            }
            GameObject clone = Object.Instantiate(source, Container);
            clone.name = name;
            return clone;
        }

        /// <summary>A cube (mesh, renderer, box collider) named name, with a ZNetView if asked.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            GameObject prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            prefab.name = name;
            prefab.transform.SetParent(Container, false);
            if (addZNetView)
            {
                prefab.AddComponent<ZNetView>().m_persistent = true;
            }
            return prefab;
        }

        public void AddPrefab(GameObject prefab)
        {
            Forget();
            if (prefab == null)
            {
                log.LogWarning("A null prefab was not added");
                return;
            }
            GameObject old = prefabs.FirstOrDefault(p => p.name == prefab.name);
            if (old == prefab)
            {
                return;
            }
            if (old != null)
            {
                log.LogWarning("Prefab " + prefab.name + " already exists, not added");
                return;
            }
            prefabs.Add(prefab);
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                Register(scene, prefab);
            }
        }

        internal void RegisterAll(ZNetScene scene)
        {
            Forget();
            foreach (GameObject prefab in prefabs)
            {
                Register(scene, prefab);
            }
        }

        private static void Register(ZNetScene scene, GameObject prefab)
        {
            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        /// <summary>Drops prefabs that were destroyed (e.g. when the host reset the engine).</summary>
        private void Forget()
        {
            prefabs.RemoveAll(p => p == null);
        }
    }
}
