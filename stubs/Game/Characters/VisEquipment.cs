// Stand-in for the game's VisEquipment: how a character looks. The look (body model, skin and
// hair colour, hair, beard and the worn and held items) is set on the wearer, written by the owner
// into its ZDO under the game's look keys, and every copy dresses from that ZDO (or from another
// view's ZDO through m_nViewOverride): the body model's mesh and material, item visuals taken
// from the ObjectDB item's "attach" child (hung on the matching joint) or "attach_skin" child
// (bound to the body's bones), and the colours put on the renderers' property blocks.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class VisEquipment : MonoBehaviour
{
    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    private enum Slot
    {
        Hair,
        Beard,
        Helmet,
        Chest,
        Legs,
        Shoulder,
        Utility,
        Trinket,
        Right,
        Left,
        RightBack,
        LeftBack
    }

    private const int SlotCount = 12;

    public bool m_isPlayer;
    public PlayerModel[] m_models = new PlayerModel[0];
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public Transform m_backShield;
    public Transform m_backMelee;
    public ZNetView m_nViewOverride;

    // the wearer's own look
    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;
    public string m_hairItem = "";
    public string m_beardItem = "";
    public string m_helmetItem = "";
    public string m_chestItem = "";
    public string m_legItem = "";
    public string m_shoulderItem = "";
    public int m_shoulderItemVariant;
    public string m_utilityItem = "";
    public string m_trinketItem = "";
    public string m_rightItem = "";
    public string m_leftItem = "";
    public int m_leftItemVariant;
    public string m_rightBackItem = "";
    public string m_leftBackItem = "";
    public int m_leftBackItemVariant;

    [NonSerialized] private ZNetView m_nview;
    private readonly int[] m_shownItem = new int[SlotCount];
    private readonly int[] m_shownVariant = new int[SlotCount];
    private readonly List<GameObject>[] m_instances = new List<GameObject>[SlotCount];
    private int m_shownModel = -1;

    private static readonly int[] s_itemKeys =
    {
        ZDOVars.s_hairItem, ZDOVars.s_beardItem, ZDOVars.s_helmetItem, ZDOVars.s_chestItem, ZDOVars.s_legItem,
        ZDOVars.s_shoulderItem, ZDOVars.s_utilityItem, ZDOVars.s_trinketItem, ZDOVars.s_rightItem, ZDOVars.s_leftItem,
        ZDOVars.s_rightBackItem, ZDOVars.s_leftBackItem
    };

    private static int VariantKey(Slot s)
    {
        switch (s)
        {
            case Slot.Shoulder: return ZDOVars.s_shoulderItemVariant;
            case Slot.Left: return ZDOVars.s_leftItemVariant;
            case Slot.LeftBack: return ZDOVars.s_leftBackItemVariant;
            default: return 0;
        }
    }

    private static int QualityKey(Slot s)
    {
        switch (s)
        {
            case Slot.Shoulder: return ZDOVars.s_shoulderItemQuality;
            case Slot.Right: return ZDOVars.s_rightItemQuality;
            case Slot.Left: return ZDOVars.s_leftItemQuality;
            case Slot.RightBack: return ZDOVars.s_rightBackItemQuality;
            case Slot.LeftBack: return ZDOVars.s_leftBackItemQuality;
            default: return 0;
        }
    }

    private void Awake()
    {
        m_nview = m_nViewOverride ? m_nViewOverride : GetComponent<ZNetView>();
    }

    private void Start()
    {
        // the wearer's owner publishes its look (a copy dressing from another view never does)
        if (!m_nViewOverride && m_nview && m_nview.IsOwner()) WriteLook();
    }

    private void LateUpdate()
    {
        UpdateVisuals();
    }

    // ---- the look ----

    private string LocalItem(Slot s)
    {
        switch (s)
        {
            case Slot.Hair: return m_hairItem;
            case Slot.Beard: return m_beardItem;
            case Slot.Helmet: return m_helmetItem;
            case Slot.Chest: return m_chestItem;
            case Slot.Legs: return m_legItem;
            case Slot.Shoulder: return m_shoulderItem;
            case Slot.Utility: return m_utilityItem;
            case Slot.Trinket: return m_trinketItem;
            case Slot.Right: return m_rightItem;
            case Slot.Left: return m_leftItem;
            case Slot.RightBack: return m_rightBackItem;
            default: return m_leftBackItem;
        }
    }

    private int LocalVariant(Slot s)
    {
        return s == Slot.Shoulder ? m_shoulderItemVariant : s == Slot.Left ? m_leftItemVariant : s == Slot.LeftBack ? m_leftBackItemVariant : 0;
    }

    private static int Hash(string item) => string.IsNullOrEmpty(item) ? 0 : item.GetStableHashCode();

    // Writes the whole look into the ZDO (the owner's job).
    public void WriteLook()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_modelIndex, m_modelIndex, false);
        zdo.Set(ZDOVars.s_skinColor, m_skinColor);
        zdo.Set(ZDOVars.s_hairColor, m_hairColor);
        for (int i = 0; i < SlotCount; i++)
        {
            Slot s = (Slot)i;
            int hash = Hash(LocalItem(s));
            zdo.Set(s_itemKeys[i], hash, false);
            if (VariantKey(s) != 0) zdo.Set(VariantKey(s), LocalVariant(s), false);
            // Quality is written as 1 for any slot with an item and 0 for an empty one; the game
            // writes the level of the item actually worn or held.
            if (QualityKey(s) != 0) zdo.Set(QualityKey(s), hash != 0 ? 1 : 0, false);
        }
    }

    public void CopyLook(VisEquipment other)
    {
        ZDO zdo = other.m_nview && other.m_nview.IsValid() ? other.m_nview.GetZDO() : null;
        m_modelIndex = zdo != null ? zdo.GetInt(ZDOVars.s_modelIndex, other.m_modelIndex) : other.m_modelIndex;
        m_skinColor = zdo != null ? zdo.GetVec3(ZDOVars.s_skinColor, other.m_skinColor) : other.m_skinColor;
        m_hairColor = zdo != null ? zdo.GetVec3(ZDOVars.s_hairColor, other.m_hairColor) : other.m_hairColor;
        m_hairItem = other.m_hairItem;
        m_beardItem = other.m_beardItem;
        m_helmetItem = other.m_helmetItem;
        m_chestItem = other.m_chestItem;
        m_legItem = other.m_legItem;
        m_shoulderItem = other.m_shoulderItem;
        m_shoulderItemVariant = other.m_shoulderItemVariant;
        m_utilityItem = other.m_utilityItem;
        m_trinketItem = other.m_trinketItem;
        m_rightItem = other.m_rightItem;
        m_leftItem = other.m_leftItem;
        m_leftItemVariant = other.m_leftItemVariant;
        m_rightBackItem = other.m_rightBackItem;
        m_leftBackItem = other.m_leftBackItem;
        m_leftBackItemVariant = other.m_leftBackItemVariant;
        if (m_nview && m_nview.IsOwner()) WriteLook();
        UpdateVisuals();
    }

    // ---- dressing ----

    // Dresses from the ZDO when there is one (else from the wearer's own look); only what
    // changed since the last call is rebuilt.
    public void UpdateVisuals()
    {
        ZDO zdo = m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;
        int model = zdo != null ? zdo.GetInt(ZDOVars.s_modelIndex, m_modelIndex) : m_modelIndex;
        Vector3 skin = zdo != null ? zdo.GetVec3(ZDOVars.s_skinColor, m_skinColor) : m_skinColor;
        Vector3 hair = zdo != null ? zdo.GetVec3(ZDOVars.s_hairColor, m_hairColor) : m_hairColor;
        UpdateBaseModel(model);
        for (int i = 0; i < SlotCount; i++)
        {
            Slot s = (Slot)i;
            // Hair and beard are dressed here whatever helmet is worn; in the game some helmets
            // hide them.
            int item = zdo != null ? zdo.GetInt(s_itemKeys[i], Hash(LocalItem(s))) : Hash(LocalItem(s));
            int variant = VariantKey(s) == 0 ? 0 : zdo != null ? zdo.GetInt(VariantKey(s), LocalVariant(s)) : LocalVariant(s);
            if (item == m_shownItem[i] && variant == m_shownVariant[i]) continue;
            Detach(i);
            m_shownItem[i] = item;
            m_shownVariant[i] = variant;
            // The variant only forces a rebuild in this stub and is never handed to the new
            // visual; in the game the item's visual uses it to pick its style.
            Attach(s, item);
        }
        UpdateColors(skin, hair);
    }

    private void UpdateBaseModel(int index)
    {
        if (!m_bodyModel || m_models == null || m_models.Length == 0) return;
        index = Mathf.Clamp(index, 0, m_models.Length - 1);
        if (index == m_shownModel) return;
        m_shownModel = index;
        PlayerModel model = m_models[index];
        if (model == null) return;
        if (model.m_mesh) m_bodyModel.sharedMesh = model.m_mesh;
        if (model.m_baseMaterial) m_bodyModel.sharedMaterial = model.m_baseMaterial;
    }

    private Transform JointFor(Slot s)
    {
        switch (s)
        {
            case Slot.Hair:
            case Slot.Beard:
            case Slot.Helmet: return m_helmet;
            case Slot.Right: return m_rightHand;
            case Slot.Left: return m_leftHand;
            case Slot.RightBack: return m_backMelee;
            case Slot.LeftBack: return m_backShield;
            default: return transform;
        }
    }

    private void Attach(Slot s, int itemHash)
    {
        if (itemHash == 0 || !ObjectDB.instance) return;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        if (!prefab) return;
        var made = new List<GameObject>();
        Transform attach = prefab.transform.Find("attach");
        Transform joint = JointFor(s);
        if (attach && joint)
        {
            GameObject go = Object.Instantiate(attach.gameObject, joint, false);
            go.transform.localPosition = attach.localPosition;
            go.transform.localRotation = attach.localRotation;
            made.Add(go);
        }
        Transform skinned = prefab.transform.Find("attach_skin");
        if (skinned)
        {
            Transform under = m_bodyModel ? m_bodyModel.transform.parent : transform;
            GameObject go = Object.Instantiate(skinned.gameObject, under ? under : transform, false);
            BindToBody(go);
            made.Add(go);
        }
        m_instances[(int)s] = made;
    }

    private void Detach(int slot)
    {
        if (m_instances[slot] == null) return;
        foreach (GameObject go in m_instances[slot])
        {
            if (go) Object.Destroy(go);
        }
        m_instances[slot] = null;
    }

    // Worn skinned items follow the body's bones of the same names.
    private void BindToBody(GameObject item)
    {
        if (!m_bodyModel) return;
        var bones = new Dictionary<string, Transform>();
        foreach (Transform b in m_bodyModel.bones)
        {
            if (b && !bones.ContainsKey(b.name)) bones[b.name] = b;
        }
        foreach (SkinnedMeshRenderer smr in item.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Transform[] mine = smr.bones;
            for (int i = 0; i < mine.Length; i++)
            {
                if (mine[i] && bones.TryGetValue(mine[i].name, out Transform b)) mine[i] = b;
            }
            smr.bones = mine;
            smr.rootBone = m_bodyModel.rootBone;
        }
    }

    private void UpdateColors(Vector3 skin, Vector3 hair)
    {
        if (m_bodyModel) Tint(m_bodyModel, skin);
        foreach (int slot in new[] { (int)Slot.Hair, (int)Slot.Beard })
        {
            if (m_instances[slot] == null) continue;
            foreach (GameObject go in m_instances[slot])
            {
                if (!go) continue;
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) Tint(r, hair);
            }
        }
    }

    private static void Tint(Renderer r, Vector3 color)
    {
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        r.GetPropertyBlock(block);
        block.SetColor("_SkinColor", new Color(color.x, color.y, color.z, 1f));
        r.SetPropertyBlock(block);
    }
}
