/*
 * Checks the registered helm, chest and legs. They are bronze clones with iron stats, use the
 * bundle meshes under the vanilla armour shader or keep the bundle materials, hide their ground
 * models and have forge recipes. Also checks how a taken name and the body self-test show in the
 * log.
 */
using System;
using System.IO;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ObdaVo;
using UnityEngine;
using Xunit;
using HairType = ItemDrop.ItemData.HelmetHairType;

public class RegisterTests : GameTest
{
    /// <summary>
    /// Pairs each piece with the bronze prefab it is cloned from and the iron piece whose stats it
    /// takes.
    /// </summary>
    private static readonly (string Item, string Bronze, string Iron)[] Pieces =
    {
        (Plugin.HelmId, "HelmetBronze", "HelmetIron"), (Plugin.ChestId, "ArmorBronzeChest", "ArmorIronChest"), (Plugin.LegsId, "ArmorBronzeLegs", "ArmorIronLegs"),
    };

    private static GameObject Prefab(string name) => PrefabManager.Instance.GetPrefab(name);
    private static ItemDrop.ItemData.SharedData Shared(string name) => Prefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;
    /// <summary>
    /// Gets the worn renderer under attach_skin, found even when inactive.
    /// </summary>
    private static Material Worn(string item) => Prefab(item).transform.Find("attach_skin").GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial;

    private void StartWithConfig(string config)
    {
        // The config is written before StartGame, so the plugin binds these values.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, config);
        plugin = Host.StartGame();
    }

    [Fact]
    public void RegistersIronClonesOfTheBronzePiecesWithTheBundleVisuals()
    {
        StartWithConfig("[Visual]\nAlbedoMultiply = 0.2\n");

        foreach (var (item, bronze, iron) in Pieces)
        {
            var shared = Shared(item);
            Assert.Equal((Shared(iron).m_armor, Shared(iron).m_maxDurability, Shared(iron).m_weight), (shared.m_armor, shared.m_maxDurability, shared.m_weight));
            // Armour differs from the bronze source, so the value is the iron one and not the
            // clone's own.
            Assert.NotEqual(shared.m_armor, Shared(bronze).m_armor);
            // The set name and set effect are cleared.
            Assert.Equal(("", null), (shared.m_setName, shared.m_setStatusEffect));
            var skin = Prefab(item).transform.Find("attach_skin").GetComponentInChildren<SkinnedMeshRenderer>(true);
            Assert.Equal(item, skin.sharedMesh.name);
            Assert.Equal("Custom/Creature", skin.sharedMaterial.shader.name);
            Assert.Equal(0.45f, skin.sharedMaterial.GetFloat("_MetalGloss"));
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 1f), skin.sharedMaterial.GetColor("_Color"));
            var ground = Prefab(item).transform.Find("log");
            // The ground model's own renderer is hidden, and the bundle's drop visual sits under
            // it.
            Assert.False(ground.GetComponent<MeshRenderer>().enabled);
            Assert.NotNull(ground.Find(item + "_DropVisual"));
            // The bronze source keeps its renderer, so changing the clone does not reach it.
            Assert.True(Prefab(bronze).transform.Find("log").GetComponent<MeshRenderer>().enabled);
            var recipe = ItemManager.Instance.Items.Single(i => i.ItemPrefab.name == item).Recipe.Recipe;
            Assert.Equal("forge", recipe.m_craftingStation.name);
            Assert.Equal(new[] { "Iron 20", "DeerHide 2" }, recipe.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
        }
        // The helm hides both hair and beard.
        Assert.Equal((HairType.Hidden, HairType.Hidden), (Shared(Plugin.HelmId).m_helmetHideHair, Shared(Plugin.HelmId).m_helmetHideBeard));
    }

    [Fact]
    public void WithoutTheVanillaShaderTheBundleMaterialsStay()
    {
        StartWithConfig("[Visual]\nUseVanillaArmorShader = false\n");

        Assert.Equal("ObdaVo_Mat", Worn(Plugin.ChestId).name);
    }

    [Fact]
    public void ATakenNameIsLoggedAndTheOtherPiecesRegister()
    {
        // Another item takes the chest's name on the same event. It is subscribed before the
        // plugin loads, so it is added first.
        Action otherMod = () => ItemManager.Instance.AddItem(new CustomItem(Plugin.ChestId, "ArmorBronzeChest", new ItemConfig()));
        PrefabManager.OnVanillaPrefabsAvailable += otherMod;
        try
        {
            plugin = Host.LoadPlugin();
            Host.MakePrefabs();
        }
        finally { PrefabManager.OnVanillaPrefabsAvailable -= otherMod; }

        Assert.Contains("NHVJ: ObdaVo registration failed: System.InvalidOperationException: prefab name already taken", Log);
        // The chest prefab is the other mod's bronze clone, with the bronze material.
        Assert.Equal("ArmorBronzeChest_mat", Worn(Plugin.ChestId).name);
        // Three items remain: the other mod's chest plus the plugin's helm and legs.
        Assert.Equal(3, ItemManager.Instance.Items.Count);
    }

    [Fact]
    public void SelfTestBuildsTheBodyVariantsOfEachModel()
    {
        plugin = Host.LoadPlugin();
        Host.MakePrefabs();

        // The self-test runs once prefabs exist, and logs the body renderer's 53 bones with Hips
        // as root.
        Assert.Contains("NHVJ body selftest: body renderer 'body' bones=53 rootBone=Hips", Log);
        // Masks 1 to 7 are every non-empty mix of the three pieces, built for both models.
        foreach (var model in new[] { "body_male", "body_female" })
            for (int mask = 1; mask <= 7; mask++) Assert.Contains($"built variant '{model}_NHVJ_{mask}'", Log);
    }
}
