// Stand-in for Jotunn, the Valheim modding library: custom items cloned from the game's prefabs, their
// recipes, and the events of the game's loading stages. Jotunn hooks the game for those stages; here the
// host calls PrefabManager.InvokeOnVanillaPrefabsAvailable and ItemManager.RegisterCustomData.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount = 1;
        public int AmountPerLevel;
        public bool Recover;
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
        public Sprite[] Icons;
    }
}

namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        public CustomRecipe(Recipe recipe)
        {
            Recipe = recipe;
        }

        public Recipe Recipe { get; }
    }

    public class CustomItem
    {
        // A copy of the base prefab under the new name, described by the config, with its recipe.
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            var prefabs = Managers.PrefabManager.Instance;
            var basePrefab = prefabs.GetPrefab(basePrefabName);
            if (!basePrefab) return;
            ItemPrefab = UnityEngine.Object.Instantiate(basePrefab);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            var shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = config.Name;
            shared.m_description = config.Description;
            if (config.Icons != null) shared.m_icons = config.Icons;
            var station = prefabs.GetPrefab(config.CraftingStation);
            Recipe = new CustomRecipe(new Recipe
            {
                name = "Recipe_" + name,
                m_item = ItemDrop,
                m_craftingStation = station ? station.GetComponent<CraftingStation>() : null,
                m_minStationLevel = config.MinStationLevel,
                m_resources = config.Requirements.Select(r => new Piece.Requirement
                {
                    m_resItem = prefabs.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                    m_amount = r.Amount,
                    m_amountPerLevel = r.AmountPerLevel,
                    m_recover = r.Recover,
                }).ToArray(),
            });
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        // Jotunn raises this once ZNetScene has awoken.
        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // The custom items' prefabs, then the game's.
        public GameObject GetPrefab(string name) =>
            ItemManager.Instance.Items.Select(i => i.ItemPrefab).FirstOrDefault(p => p && p.name == name)
            ?? (ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null);
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        internal readonly List<CustomItem> Items = new List<CustomItem>();

        public static event Action OnItemsRegisteredFejd;
        public static event Action OnItemsRegistered;

        public bool AddItem(CustomItem item)
        {
            // An item whose base prefab was not found has a null ItemPrefab and throws here, where
            // Jotunn checks the item and returns false.
            if (Items.Any(i => i.ItemPrefab.name == item.ItemPrefab.name)) return false;
            Items.Add(item);
            return true;
        }

        // Jotunn does this when the main menu's ObjectDB (fejd) or the world's is made.
        public void RegisterCustomData(ObjectDB db, bool fejd)
        {
            foreach (var item in Items)
            {
                db.m_items.Add(item.ItemPrefab);
                if (item.Recipe != null) db.m_recipes.Add(item.Recipe.Recipe);
            }
            if (fejd) OnItemsRegisteredFejd?.Invoke();
            else OnItemsRegistered?.Invoke();
        }
    }
}

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        /// <summary>
        /// A missing file throws here, where Jotunn logs an error and returns null.
        /// </summary>
        public static AssetBundle LoadAssetBundle(string path) => AssetBundle.LoadFromFile(path);
    }
}
