// Stand-in for Jotunn's main class: its GUID, and the hooks through which the stand-in game tells
// the managers that the prefab scene, the object database and the console are up.
using Jotunn.Managers;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        /// <summary>
        /// The game's prefabs are loaded: raise OnVanillaCreaturesAvailable (mods make their
        /// creatures there), then put every custom prefab and creature into the scene.
        /// </summary>
        internal static void OnZNetSceneAwake(ZNetScene scene)
        {
            CreatureManager.RaiseVanillaCreaturesAvailable();
            PrefabManager.Instance.RegisterAll(scene);
        }

        internal static void OnObjectDBAwake(ObjectDB db)
        {
            ItemManager.Instance.RegisterAll(db);
        }

        internal static void OnTerminalReady()
        {
            CommandManager.Instance.RegisterAll();
        }
    }
}
