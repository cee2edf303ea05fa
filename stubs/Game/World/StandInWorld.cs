// Stand-in for the game starting a world (what the game's loading of a world sets up): a listen
// server session with the vanilla prefabs the mod uses, the object database, terrain, biomes, the
// day cycle, some content (trees, a rock, a berry bush, a campfire, a hut with a door), the camera,
// music and audio managers, the console and the HUD, and then the Game object. The host plays the
// player's part through the knobs here.
using System.Collections.Generic;
using UnityEngine;

public static class StandInWorld
{
    private static float s_groundHeight = 34f;
    private static GameObject s_prefabRoot;

    public static void Start()
    {
        if (ZNet.instance) return;

        // network session: a listen server, this process is the host
        new GameObject("_ZNet").AddComponent<ZNet>();
        new ZDOMan(ZNet.GetUID());
        new ZRoutedRpc(true);

        // the prefab scene, then the mods' prefabs
        s_prefabRoot = new GameObject("_VanillaPrefabs");
        s_prefabRoot.SetActive(false);
        List<GameObject> vanilla = VanillaPrefabs.Build(s_prefabRoot.transform);
        GameObject sceneGo = new GameObject("_ZNetScene");
        sceneGo.SetActive(false);
        ZNetScene scene = sceneGo.AddComponent<ZNetScene>();
        foreach (GameObject p in vanilla)
        {
            if (p.GetComponent<ZNetView>()) scene.m_prefabs.Add(p);
            else scene.m_nonNetViewPrefabs.Add(p);
        }
        sceneGo.SetActive(true);
        Jotunn.Main.OnZNetSceneAwake(scene);

        // the object database
        GameObject dbGo = new GameObject("_ObjectDB");
        dbGo.SetActive(false);
        ObjectDB db = dbGo.AddComponent<ObjectDB>();
        VanillaPrefabs.FillObjectDB(db, scene);
        dbGo.SetActive(true);
        Jotunn.Main.OnObjectDBAwake(db);

        // terrain, biomes and the day
        ZoneSystem zones = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        zones.m_baseHeight = s_groundHeight;
        new WorldGenerator();
        GameObject sun = new GameObject("Sun");
        Light sunLight = sun.AddComponent<Light>();
        GameObject envGo = new GameObject("_EnvMan");
        envGo.SetActive(false);
        EnvMan env = envGo.AddComponent<EnvMan>();
        env.m_dirLight = sunLight;
        envGo.SetActive(true);
        WorldContent.Build();

        // camera, sound, console, HUD
        GameObject camGo = new GameObject("Main Camera");
        camGo.tag = "MainCamera";
        camGo.AddComponent<Camera>();
        camGo.AddComponent<GameCamera>();
        AudioSetup.Build();
        new GameObject("_Console").AddComponent<Console>();
        Terminal.InitTerminal();
        Jotunn.Main.OnTerminalReady();
        GameObject hud = new GameObject("_Hud");
        hud.AddComponent<MessageHud>();
        hud.AddComponent<Minimap>();
        hud.AddComponent<InventoryGui>();
        hud.AddComponent<Menu>();
        hud.AddComponent<StoreGui>();
        hud.AddComponent<TextInput>();

        // the game itself; its Start runs on the next frame
        GameObject gameGo = new GameObject("_Game");
        gameGo.SetActive(false);
        Game game = gameGo.AddComponent<Game>();
        game.m_playerPrefab = scene.GetPrefab("Player");
        gameGo.SetActive(true);
    }

    // The local player, made from the Player prefab at pos (on the ground when pos is below it).
    public static Player SpawnLocalPlayer(Vector3 pos, string name = "Viking")
    {
        if (!ZNetScene.instance) return null;
        GameObject prefab = ZNetScene.instance.GetPrefab("Player");
        if (!prefab) return null;
        if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(pos, out float ground) && pos.y < ground) pos.y = ground;
        GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetPlayerID(ZNet.GetUID(), name);
        player.SetLocalPlayer();
        ZNet.instance.SetCharacterID(player.GetZDOID());
        ZNet.instance.SetLocalPlayerName(name);
        ZNet.instance.SetReferencePosition(pos);
        return player;
    }

    public static Player SpawnLocalPlayer() => SpawnLocalPlayer(new Vector3(0f, 0f, 0f));

    // time of day: 0 midnight, 0.25 dawn, 0.5 noon, 0.75 dusk (with the default night share)
    public static void SetTimeOfDay(float fraction) => EnvMan.instance?.SetTimeOfDay(fraction);
    public static float TimeOfDay => EnvMan.instance ? EnvMan.instance.GetDayFraction() : 0f;
    public static void SetDay(int day, float fraction) => EnvMan.instance?.SetDay(day, fraction);
    public static int Day => EnvMan.instance ? EnvMan.instance.GetDay() : 0;
    public static bool IsNight => EnvMan.IsNight();

    // "" returns to the default environment
    public static void SetEnvironment(string name) => EnvMan.instance?.SetForceEnvironment(name);
    public static void SetBiome(Heightmap.Biome biome) => WorldGenerator.instance?.SetBiome(biome);

    public static void AimCamera(Vector3 lookAt) => GameCamera.instance?.AimAt(lookAt);
    public static void ReleaseCamera() => GameCamera.instance?.ReleaseAim();

    // A line typed into the game's console (echoed, then run).
    public static bool Type(string line) => Console.instance && Console.instance.Type(line);
}
