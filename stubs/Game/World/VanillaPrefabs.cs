// Stand-in for the game's own prefabs that the mod clones or looks up, built from primitives with
// the components the game gives them: "Player" (with its ragdoll "Player_ragdoll" and tombstone
// "Player_tombstone"), the creature "Blob", the item "Ice" and the breakable "IceBlocker"; plus
// the ObjectDB's "Freezing" status effect and items. Made under an inactive parent, so no prefab
// ever wakes.
using System.Collections.Generic;
using UnityEngine;

internal static class VanillaPrefabs
{
    private static Mesh s_capsule;
    private static Mesh s_sphere;
    private static Mesh s_cube;

    internal static List<GameObject> Build(Transform root)
    {
        s_capsule = PrimitiveMesh(PrimitiveType.Capsule);
        s_sphere = PrimitiveMesh(PrimitiveType.Sphere);
        s_cube = PrimitiveMesh(PrimitiveType.Cube);

        GameObject sfxHit = Effect(root, "sfx_ice_hit");
        GameObject vfxBreak = Effect(root, "vfx_ice_destroyed");
        GameObject ragdoll = PlayerRagdoll(root);
        GameObject tombstone = Tombstone(root);
        GameObject player = Player(root, ragdoll, tombstone);
        GameObject blob = Blob(root);
        GameObject ice = Ice(root);
        GameObject blocker = IceBlocker(root, sfxHit, vfxBreak);
        return new List<GameObject> { player, ragdoll, tombstone, blob, ice, blocker, sfxHit, vfxBreak };
    }

    internal static void FillObjectDB(ObjectDB db, ZNetScene scene)
    {
        GameObject ice = scene.GetPrefab("Ice");
        if (ice) db.m_items.Add(ice);

        StatusEffect freezing = ScriptableObject.CreateInstance<StatusEffect>();
        freezing.name = "Freezing";
        freezing.m_name = "$se_freezing_name";
        freezing.m_tooltip = "$se_freezing_tooltip";
        freezing.m_ttl = 0f;
        Texture2D tex = new Texture2D(32, 32);
        freezing.m_icon = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        GameObject vfx = scene.GetPrefab("vfx_ice_destroyed");
        if (vfx) freezing.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = vfx, m_attach = true } };
        db.m_StatusEffects.Add(freezing);
    }

    private static Mesh PrimitiveMesh(PrimitiveType type)
    {
        GameObject go = GameObject.CreatePrimitive(type);
        Mesh mesh = go.GetComponent<MeshFilter>().sharedMesh;
        Object.DestroyImmediate(go);
        return mesh;
    }

    private static GameObject Prefab(Transform root, string name, string layer)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(root, false);
        if (layer != null) go.layer = LayerMask.NameToLayer(layer);
        return go;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPos)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPos;
        return t;
    }

    private static Material Mat(string shader, Color color, string name)
    {
        return new Material(Shader.Find(shader)) { name = name, color = color };
    }

    // A short-lived effect object (a sound or particle burst) that removes itself.
    private static GameObject Effect(Transform root, string name)
    {
        GameObject go = Prefab(root, name, null);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.duration = 0.5f;
        main.loop = false;
        go.AddComponent<AudioSource>();
        go.AddComponent<TimedDestruction>().m_timeout = 2f;
        return go;
    }

    private static CapsuleCollider Capsule(GameObject go, float radius, float height)
    {
        CapsuleCollider c = go.AddComponent<CapsuleCollider>();
        c.radius = radius;
        c.height = height;
        c.center = new Vector3(0f, height * 0.5f, 0f);
        return c;
    }

    private static void Networked(GameObject go, bool persistent, bool sync)
    {
        go.AddComponent<ZNetView>().m_persistent = persistent;
        if (sync) go.AddComponent<ZSyncTransform>();
    }

    // The player's body: a skinned body mesh on a small skeleton, with the joints items hang on.
    private static VisEquipment Body(GameObject owner, out Animator animator)
    {
        Transform visual = Child(owner.transform, "Visual", Vector3.zero);
        animator = visual.gameObject.AddComponent<Animator>();
        animator.AddParameter("forward_speed", AnimatorControllerParameterType.Float);
        animator.AddParameter("sideway_speed", AnimatorControllerParameterType.Float);
        animator.AddParameter("turn_speed", AnimatorControllerParameterType.Float);
        animator.AddParameter("onGround", AnimatorControllerParameterType.Bool);
        animator.AddParameter("inWater", AnimatorControllerParameterType.Bool);
        animator.AddParameter("emote_cower", AnimatorControllerParameterType.Trigger);
        animator.AddParameter("emote_stop", AnimatorControllerParameterType.Trigger);

        Transform armature = Child(visual, "Armature", Vector3.zero);
        Transform hips = Child(armature, "Hips", new Vector3(0f, 0.95f, 0f));
        Transform spine = Child(hips, "Spine", new Vector3(0f, 0.3f, 0f));
        Transform head = Child(spine, "Head", new Vector3(0f, 0.45f, 0f));
        Transform leftHand = Child(spine, "LeftHand", new Vector3(-0.45f, 0.1f, 0.1f));
        Transform rightHand = Child(spine, "RightHand", new Vector3(0.45f, 0.1f, 0.1f));
        Transform back = Child(spine, "BackTool_attach", new Vector3(0f, 0.2f, -0.2f));

        Transform bodyT = Child(visual, "body", Vector3.zero);
        SkinnedMeshRenderer body = bodyT.gameObject.AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = s_capsule;
        Material skin = Mat("Standard", new Color(0.8f, 0.65f, 0.55f), "PlayerSkin");
        body.sharedMaterial = skin;
        body.bones = new[] { hips, spine, head, leftHand, rightHand };
        body.rootBone = hips;

        VisEquipment vis = owner.AddComponent<VisEquipment>();
        vis.m_isPlayer = true;
        vis.m_bodyModel = body;
        vis.m_models = new[]
        {
            new VisEquipment.PlayerModel { m_mesh = s_capsule, m_baseMaterial = skin },
            new VisEquipment.PlayerModel { m_mesh = s_capsule, m_baseMaterial = Mat("Standard", new Color(0.75f, 0.6f, 0.5f), "PlayerSkinF") }
        };
        vis.m_leftHand = leftHand;
        vis.m_rightHand = rightHand;
        vis.m_helmet = head;
        vis.m_backMelee = back;
        vis.m_backShield = back;
        return vis;
    }

    private static GameObject PlayerRagdoll(Transform root)
    {
        GameObject go = Prefab(root, "Player_ragdoll", "character");
        Networked(go, false, true);
        go.AddComponent<Rigidbody>();
        Capsule(go, 0.4f, 1.8f);
        Body(go, out _);
        go.AddComponent<Ragdoll>().m_ttl = 8f;
        return go;
    }

    private static GameObject Tombstone(Transform root)
    {
        GameObject go = Prefab(root, "Player_tombstone", "piece");
        Networked(go, true, false);
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.6f, 1f, 0.3f);
        box.center = new Vector3(0f, 0.5f, 0f);
        WorldContent.Visual(PrimitiveType.Cube, "stone", go.transform, new Vector3(0f, 0.5f, 0f), new Vector3(0.6f, 1f, 0.3f));
        go.AddComponent<TombStone>();
        return go;
    }

    private static GameObject Player(Transform root, GameObject ragdoll, GameObject tombstone)
    {
        GameObject go = Prefab(root, "Player", "character");
        Networked(go, true, true);
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.useGravity = false;
        Capsule(go, 0.4f, 1.85f);
        Player player = go.AddComponent<Player>();
        Body(go, out _);
        player.m_eye = Child(go.transform, "EyePos", new Vector3(0f, 1.7f, 0.1f));
        player.m_health = 25f;
        player.m_tombstone = tombstone;
        player.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ragdoll } };
        return go;
    }

    private static GameObject Blob(Transform root)
    {
        GameObject go = Prefab(root, "Blob", "character");
        go.transform.localScale = Vector3.one * 1.5f;
        Networked(go, true, true);
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.useGravity = false;
        Capsule(go, 0.6f, 1.2f);
        Character c = go.AddComponent<Character>();
        c.m_name = "$enemy_blob";
        c.m_faction = Character.Faction.Undead;
        c.m_health = 50f;
        c.m_walkSpeed = 1.5f;
        c.m_speed = 2f;
        c.m_runSpeed = 2f;
        c.m_eye = Child(go.transform, "EyePos", new Vector3(0f, 0.9f, 0.3f));
        MonsterAI ai = go.AddComponent<MonsterAI>();
        ai.m_viewRange = 20f;
        ai.m_hearRange = 15f;
        go.AddComponent<CharacterDrop>();
        go.AddComponent<LevelEffects>();

        Transform visual = Child(go.transform, "Visual", Vector3.zero);
        Transform bodyT = Child(visual, "blob", new Vector3(0f, 0.6f, 0f));
        SkinnedMeshRenderer smr = bodyT.gameObject.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = s_sphere;
        smr.sharedMaterial = Mat("Custom/Creature", new Color(0.3f, 0.5f, 0.2f, 0.8f), "blob_mat");
        Transform drip = Child(visual, "poison_drip", new Vector3(0f, 0.3f, 0f));
        ParticleSystem ps = drip.gameObject.AddComponent<ParticleSystem>();
        var emission = ps.emission;
        emission.rateOverTime = 5f;
        return go;
    }

    private static GameObject Ice(Transform root)
    {
        GameObject go = Prefab(root, "Ice", "item");
        Networked(go, false, true);
        go.AddComponent<Rigidbody>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.4f, 0.4f, 0.4f);
        WorldContent.Visual(PrimitiveType.Cube, "model", go.transform, Vector3.zero, new Vector3(0.4f, 0.4f, 0.4f));
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_ice";
        drop.m_itemData.m_shared.m_description = "$item_ice_description";
        drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemType.Material;
        drop.m_itemData.m_shared.m_maxStackSize = 50;
        drop.m_itemData.m_shared.m_weight = 1f;
        return go;
    }

    private static GameObject IceBlocker(Transform root, GameObject hit, GameObject broken)
    {
        GameObject go = Prefab(root, "IceBlocker", "static_solid");
        Networked(go, true, false);
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(3f, 4f, 3f);
        box.center = new Vector3(0f, 2f, 0f);
        WorldContent.Visual(PrimitiveType.Cube, "ice", go.transform, new Vector3(0f, 2f, 0f), new Vector3(3f, 4f, 3f));
        Destructible d = go.AddComponent<Destructible>();
        d.m_health = 200f;
        d.m_minToolTier = 2;
        d.m_hitNoise = 40f;
        d.m_destroyNoise = 60f;
        d.m_hitEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = hit } };
        d.m_destroyedEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = broken } };
        return go;
    }
}

// Stand-in for the game's TimedDestruction: removes its object after m_timeout seconds.
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private float m_time;

    private void Update()
    {
        // Unlike the game's TimedDestruction, which starts counting only when m_triggerOnAwake is
        // set or Trigger is called and removes a networked object only on the peer that owns it,
        // this stub starts counting on its own from its first Update and checks no ownership.
        m_time += Time.deltaTime;
        if (m_time < m_timeout) return;
        enabled = false;
        ZNetView nv = GetComponent<ZNetView>();
        if (nv && nv.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}
