/*
 * Checks that the plugin copies the recipes and armour of the vanilla iron pieces. It also checks
 * that the fallback recipe stays when a vanilla recipe is gone, and that an unloaded plugin never
 * reacts to the game stages.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using ObdaVo;
using Object = UnityEngine.Object;
using Xunit;

public class IronDataTests : GameTest
{
    /// <summary>
    /// Gives the station, repair station and minimum level, then each resource with its amount and
    /// per-level amount. A null repair station leaves an empty slot, hence the double space in
    /// "forge  1".
    /// </summary>
    private static string Describe(Recipe r) =>
        $"{r.m_craftingStation.name} {r.m_repairStation?.name} {r.m_minStationLevel} " + string.Join(", ", r.m_resources.Select(q => $"{q.m_resItem.name} {q.m_amount} +{q.m_amountPerLevel}"));

    /// <summary>
    /// Single throws unless exactly one registered item has that prefab name.
    /// </summary>
    private static Recipe Custom(string item) => ItemManager.Instance.Items.Single(i => i.ItemPrefab.name == item).Recipe.Recipe;

    [Fact]
    public void TheWorldCopiesTheVanillaIronRecipesAndStats()
    {
        plugin = Host.LoadPlugin();
        Host.MakePrefabs();
        Host.OpenMainMenu();
        Host.OpenWorld();

        foreach (var (item, iron) in new[] { (Plugin.HelmId, "HelmetIron"), (Plugin.ChestId, "ArmorIronChest"), (Plugin.LegsId, "ArmorIronLegs") })
        {
            Assert.Equal(Describe(ObjectDB.instance.m_recipes.Single(r => r.m_item.name == iron)), Describe(Custom(item)));
            var shared = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(ObjectDB.instance.GetItemPrefab(iron).GetComponent<ItemDrop>().m_itemData.m_shared.m_armor, shared.m_armor);
        }
    }

    [Fact]
    public void AMissingVanillaRecipeIsWarnedInTheWorldOnlyAndTheFallbackStays()
    {
        // Removes the vanilla helm recipe at both ObjectDB stages: the main menu's and the
        // world's.
        Action dropHelmRecipe = () => ObjectDB.instance.m_recipes.RemoveAll(r => r.name == "Recipe_HelmetIron");
        ItemManager.OnItemsRegisteredFejd += dropHelmRecipe;
        ItemManager.OnItemsRegistered += dropHelmRecipe;
        const string warning = "NHVJ: MELBERIOJesterHelm: vanilla recipe for HelmetIron not found in ObjectDB; keeping the fallback recipe";
        try
        {
            plugin = Host.LoadPlugin();
            Host.MakePrefabs();
            Host.OpenMainMenu();
            // At the main menu, a missing recipe is not warned.
            Assert.DoesNotContain(warning, Log);
            Host.OpenWorld();
        }
        finally
        {
            // These events are static, so unsubscribing keeps the removal out of later tests.
            ItemManager.OnItemsRegisteredFejd -= dropHelmRecipe;
            ItemManager.OnItemsRegistered -= dropHelmRecipe;
        }

        Assert.Contains(warning, Log);
        // The fallback recipe: forge, level 1, Iron 20 plus 5 per level, DeerHide 2.
        Assert.Equal("forge  1 Iron 20 +5, DeerHide 2 +0", Describe(Custom(Plugin.HelmId)));
    }

    [Fact]
    public void OnceUnloadedTheGameStagesNoLongerReachThePlugin()
    {
        // The plugin's GameObject is destroyed before any game stage runs.
        Object.Destroy(Host.LoadPlugin());
        Host.MakePrefabs();
        Host.OpenMainMenu();
        Host.OpenWorld();

        Assert.DoesNotContain("registered:", Log);
        Assert.DoesNotContain("recipe copied", Log);
    }
}
