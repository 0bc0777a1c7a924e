// Stand-in for Valheim, the game: the types and fields that the plugin reads and writes.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    // Fixed and deterministic across runs, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        // Valheim's own hash mixes two running values over alternate characters, so these results
        // differ from the game's.
        int hash = 5381;
        foreach (char c in str) hash = hash * 33 ^ c;
        return hash;
    }
}

public static class ZDOVars
{
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, int> ints = new Dictionary<int, int>();

    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, int value) => ints[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo = new ZDO();

    /// <summary>
    /// This always returns a ZDO here, where the game's returns null when the view is not valid.
    /// </summary>
    public ZDO GetZDO() => m_zdo;
}

public class VisEquipment : MonoBehaviour
{
    public class PlayerModel
    {
        public Mesh m_mesh;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public PlayerModel[] m_models = new PlayerModel[0];
    public bool m_isPlayer;
    public bool m_isArmorStand;

    private ZNetView m_nview;
    private string m_helmetItem = "", m_chestItem = "", m_legItem = "";
    private int m_currentHelmetItemHash, m_currentChestItemHash, m_currentLegItemHash;
    private int m_modelIndex, m_currentModelIndex;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void SetHelmetItem(string name) => m_helmetItem = name;
    public void SetChestItem(string name) => m_chestItem = name;
    public void SetLegItem(string name) => m_legItem = name;

    public void SetModel(int index)
    {
        m_modelIndex = index;
        if (m_nview) m_nview.GetZDO().Set(ZDOVars.s_modelIndex, index);
    }

    // The frame's visual update.
    private void Update()
    {
        UpdateEquipmentVisuals();
        if (m_isPlayer) UpdateBaseModel();
    }

    private void UpdateEquipmentVisuals()
    {
        // This only records hashes here, where the game also builds and attaches the equipped
        // items' models.
        m_currentHelmetItemHash = Hash(m_helmetItem);
        m_currentChestItemHash = Hash(m_chestItem);
        m_currentLegItemHash = Hash(m_legItem);
    }

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    // Shows the model's body mesh when the model or the mesh shown differs.
    private void UpdateBaseModel()
    {
        if (m_models.Length == 0) return;
        int index = m_nview ? m_nview.GetZDO().GetInt(ZDOVars.s_modelIndex) : m_modelIndex;
        if (m_currentModelIndex == index && m_bodyModel.sharedMesh == m_models[index].m_mesh) return;
        m_currentModelIndex = index;
        m_bodyModel.sharedMesh = m_models[index].m_mesh;
    }
}

public class StatusEffect : ScriptableObject
{
}

public class CraftingStation : MonoBehaviour
{
}

public class HitData
{
    public struct DamageModPair
    {
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { Material, Helmet, Chest, Legs }

        public enum HelmetHairType { Default, Hidden }

        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name = "", m_description = "", m_setName = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public Material m_armorMaterial;
            public HelmetHairType m_helmetHideHair, m_helmetHideBeard;
            public float m_armor, m_armorPerLevel, m_weight = 1f, m_scaleWeightByQuality, m_scaleByQuality;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_useDurabilityDrain = 1f;
            public bool m_useDurability, m_canBeReparied = true, m_destroyBroken = true;
            public int m_maxQuality = 1, m_setSize, m_successUpgradeSteps, m_breakReturnIngreientsAmount;
            public float m_movementModifier, m_equipDuration = 1f, m_upgradeChance, m_breakChance;
            public float m_heatResistanceModifier, m_eitrRegenModifier, m_homeItemsStaminaModifier, m_jumpStaminaModifier;
            public float m_attackStaminaModifier, m_blockStaminaModifier, m_dodgeStaminaModifier, m_swimStaminaModifier;
            public float m_sneakStaminaModifier, m_runStaminaModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public StatusEffect m_setStatusEffect, m_equipStatusEffect;
        }
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_extraAmountOnlyOneIngredient, m_amountPerLevel = 1;
        public bool m_recover = true, m_upgraderResource;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public CraftingStation m_craftingStation, m_repairStation;
    public bool m_requireOnlyOneIngredient;
    public float m_qualityResultAmountMultiplier = 1f;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    /// <summary>
    /// A linear search by name, so items added later are found at once, where the game looks names
    /// up in a hash table it rebuilds in UpdateRegisters.
    /// </summary>
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);

    // The game's items, and its iron armour recipes at the forge.
    private void Awake()
    {
        instance = this;
        // The lists are built from ZNetScene at Awake, so ZNetScene and its forge must exist
        // first, where the game's ObjectDB carries its lists in its prefab.
        m_items = ZNetScene.instance.m_prefabs.Where(p => p.GetComponent<ItemDrop>()).ToList();
        var forge = ZNetScene.instance.GetPrefab("forge").GetComponent<CraftingStation>();
        m_recipes = new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs" }.Select(item => new Recipe
        {
            name = "Recipe_" + item,
            m_item = GetItemPrefab(item).GetComponent<ItemDrop>(),
            m_craftingStation = forge,
            m_repairStation = forge,
            m_minStationLevel = 2,
            m_resources = new[] { Requirement("Iron", 20, 5), Requirement("DeerHide", 2, 1) },
        }).ToList();
    }

    private Piece.Requirement Requirement(string item, int amount, int amountPerLevel) =>
        new Piece.Requirement { m_resItem = GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = amountPerLevel };
}
