// Stand-in for the content a loaded piece of the game world holds around the spawn point: the
// terrain (a TerrainCollider over ZoneSystem's ground), trees (trunk collider, trigger crown), a
// rock, a berry bush, a campfire and a small hut with a door. Shapes are Unity primitives.
using UnityEngine;

internal static class WorldContent
{
    internal static readonly Vector3[] TreeSpots =
    {
        new Vector3(12f, 0f, 8f), new Vector3(-10f, 0f, 15f), new Vector3(18f, 0f, -12f),
        new Vector3(-20f, 0f, -6f), new Vector3(6f, 0f, -24f), new Vector3(-4f, 0f, 30f),
        new Vector3(60f, 0f, 55f), new Vector3(66f, 0f, 49f), new Vector3(57f, 0f, 63f)
    };

    internal static void Build()
    {
        Terrain();
        foreach (Vector3 p in TreeSpots) Tree("Beech1", p, 8f, 3f);
        Rock(new Vector3(-14f, 0f, -16f));
        Bush(new Vector3(10f, 0f, 11f));
        Campfire(new Vector3(4f, 0f, 5f));
        Hut(new Vector3(24f, 0f, -24f));
    }

    internal static Vector3 OnGround(Vector3 p)
    {
        p.y = ZoneSystem.instance.GetGroundHeight(p);
        return p;
    }

    internal static GameObject Visual(PrimitiveType type, string name, Transform parent, Vector3 localPos, Vector3 scale)
    {
        GameObject go = GameObject.CreatePrimitive(type);
        Object.DestroyImmediate(go.GetComponent<Collider>());
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = scale;
        return go;
    }

    private static void Terrain()
    {
        GameObject go = new GameObject("Terrain");
        go.layer = LayerMask.NameToLayer("terrain");
        go.AddComponent<Heightmap>();
        TerrainCollider tc = go.AddComponent<TerrainCollider>();
        ZoneSystem zones = ZoneSystem.instance;
        tc.size = zones.m_worldRadius * 2f;
        // Unity's TerrainCollider takes its heights from a TerrainData asset, while this one gets
        // a size and a height callback. The callback asks ZoneSystem for the ground height at (x,
        // z) and gives NaN when ZoneSystem is gone or reports no height there.
        tc.HeightAt = (x, z) => zones && zones.GetGroundHeight(new Vector3(x, 0f, z), out float h) ? h : float.NaN;
    }

    private static void Tree(string name, Vector3 at, float height, float crownRadius)
    {
        GameObject tree = new GameObject(name);
        tree.transform.position = OnGround(at);
        tree.transform.rotation = Quaternion.Euler(0f, at.x * 37f + at.z * 11f, 0f);
        tree.layer = LayerMask.NameToLayer("static_solid");
        TreeBase tb = tree.AddComponent<TreeBase>();

        GameObject trunk = new GameObject("Trunk");
        trunk.layer = LayerMask.NameToLayer("static_solid");
        trunk.transform.SetParent(tree.transform, false);
        CapsuleCollider cap = trunk.AddComponent<CapsuleCollider>();
        cap.radius = 0.35f;
        cap.height = height;
        cap.center = new Vector3(0f, height * 0.5f, 0f);
        Visual(PrimitiveType.Cylinder, "trunk", trunk.transform, new Vector3(0f, height * 0.5f, 0f), new Vector3(0.7f, height * 0.5f, 0.7f));
        tb.m_trunk = trunk;

        GameObject crown = new GameObject("Crown");
        crown.layer = LayerMask.NameToLayer("Default");
        crown.transform.SetParent(tree.transform, false);
        crown.transform.localPosition = new Vector3(0f, height + crownRadius * 0.5f, 0f);
        SphereCollider leaves = crown.AddComponent<SphereCollider>();
        leaves.isTrigger = true;
        leaves.radius = crownRadius;
        Visual(PrimitiveType.Sphere, "leaves", crown.transform, Vector3.zero, Vector3.one * crownRadius * 2f);
    }

    private static void Rock(Vector3 at)
    {
        GameObject rock = new GameObject("rock4_forest");
        rock.transform.position = OnGround(at);
        rock.layer = LayerMask.NameToLayer("static_solid");
        rock.AddComponent<MineRock>();
        SphereCollider col = rock.AddComponent<SphereCollider>();
        col.radius = 1.6f;
        col.center = new Vector3(0f, 0.8f, 0f);
        Visual(PrimitiveType.Sphere, "rock", rock.transform, new Vector3(0f, 0.8f, 0f), new Vector3(3.4f, 2.2f, 3f));
    }

    private static void Bush(Vector3 at)
    {
        GameObject bush = new GameObject("RaspberryBush");
        bush.transform.position = OnGround(at);
        bush.layer = LayerMask.NameToLayer("piece_nonsolid");
        bush.AddComponent<ZNetView>();
        bush.AddComponent<Pickable>();
        SphereCollider col = bush.AddComponent<SphereCollider>();
        col.isTrigger = true;
        col.radius = 0.7f;
        col.center = new Vector3(0f, 0.5f, 0f);
        Visual(PrimitiveType.Sphere, "bush", bush.transform, new Vector3(0f, 0.5f, 0f), new Vector3(1.4f, 1f, 1.4f));
    }

    private static void Campfire(Vector3 at)
    {
        GameObject fire = new GameObject("fire_pit");
        fire.SetActive(false);
        fire.transform.position = OnGround(at);
        fire.layer = LayerMask.NameToLayer("piece");
        fire.AddComponent<ZNetView>().m_persistent = true;
        fire.AddComponent<Piece>().m_name = "Campfire";
        Fireplace fp = fire.AddComponent<Fireplace>();
        BoxCollider col = fire.AddComponent<BoxCollider>();
        col.size = new Vector3(1.2f, 0.4f, 1.2f);
        col.center = new Vector3(0f, 0.2f, 0f);
        Visual(PrimitiveType.Cylinder, "stones", fire.transform, new Vector3(0f, 0.1f, 0f), new Vector3(1.2f, 0.1f, 1.2f));

        GameObject burning = new GameObject("_enabled");
        burning.transform.SetParent(fire.transform, false);
        burning.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        Light light = burning.AddComponent<Light>();
        light.color = new Color(1f, 0.6f, 0.25f);
        light.intensity = 1.5f;
        light.range = 10f;
        GameObject heat = new GameObject("HeatArea");
        heat.layer = LayerMask.NameToLayer("character_trigger");
        heat.transform.SetParent(burning.transform, false);
        SphereCollider heatCol = heat.AddComponent<SphereCollider>();
        heatCol.isTrigger = true;
        heatCol.radius = 3f;
        heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
        fp.m_enabledObject = burning;
        fire.SetActive(true);
    }

    private static GameObject Wall(string name, Transform hut, Vector3 localPos, Vector3 size)
    {
        GameObject wall = new GameObject(name);
        wall.layer = LayerMask.NameToLayer("piece");
        wall.transform.SetParent(hut, false);
        wall.transform.localPosition = localPos;
        wall.AddComponent<Piece>().m_name = "Wood wall";
        BoxCollider col = wall.AddComponent<BoxCollider>();
        col.size = size;
        Visual(PrimitiveType.Cube, "wall", wall.transform, Vector3.zero, size);
        return wall;
    }

    // A 4 x 4 m hut, 3 m high, its door in the wall facing -z.
    private static void Hut(Vector3 at)
    {
        GameObject hut = new GameObject("Hut");
        hut.transform.position = OnGround(at);
        Transform t = hut.transform;
        Wall("wall_n", t, new Vector3(0f, 1.5f, 2f), new Vector3(4.2f, 3f, 0.2f));
        Wall("wall_e", t, new Vector3(2f, 1.5f, 0f), new Vector3(0.2f, 3f, 4.2f));
        Wall("wall_w", t, new Vector3(-2f, 1.5f, 0f), new Vector3(0.2f, 3f, 4.2f));
        Wall("wall_s_left", t, new Vector3(-1.35f, 1.5f, -2f), new Vector3(1.5f, 3f, 0.2f));
        Wall("wall_s_right", t, new Vector3(1.35f, 1.5f, -2f), new Vector3(1.5f, 3f, 0.2f));
        Wall("wall_s_top", t, new Vector3(0f, 2.6f, -2f), new Vector3(1.2f, 0.8f, 0.2f));
        Wall("roof", t, new Vector3(0f, 3.1f, 0f), new Vector3(4.6f, 0.2f, 4.6f));

        // the door: frame object with the network view, the panel swinging on a hinge at its side
        GameObject door = new GameObject("wood_door");
        door.SetActive(false);
        door.layer = LayerMask.NameToLayer("piece");
        door.transform.SetParent(t, false);
        door.transform.localPosition = new Vector3(0f, 0f, -2f);
        door.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        door.AddComponent<ZNetView>().m_persistent = true;
        door.AddComponent<Piece>().m_name = "Wood door";
        Door d = door.AddComponent<Door>();
        GameObject hinge = new GameObject("door");
        hinge.transform.SetParent(door.transform, false);
        hinge.transform.localPosition = new Vector3(-0.6f, 0f, 0f);
        GameObject panel = new GameObject("panel");
        panel.layer = LayerMask.NameToLayer("piece");
        panel.transform.SetParent(hinge.transform, false);
        panel.transform.localPosition = new Vector3(0.6f, 1.1f, 0f);
        BoxCollider pc = panel.AddComponent<BoxCollider>();
        pc.size = new Vector3(1.2f, 2.2f, 0.1f);
        Visual(PrimitiveType.Cube, "planks", panel.transform, Vector3.zero, new Vector3(1.2f, 2.2f, 0.1f));
        d.m_doorObject = hinge;
        door.SetActive(true);
    }
}
