// The host: does BepInEx's and the game's part around the plugin.
using System;
using Jotunn.Managers;
using ObdaVo;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using Object = UnityEngine.Object;

public static class Host
{
    // BepInEx puts each plugin onto its manager GameObject.
    public static GameObject LoadPlugin()
    {
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<Plugin>();
        return manager;
    }

    // The game makes its prefabs (ZNetScene.Awake), the moment Jotunn hooks.
    public static void MakePrefabs()
    {
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        PrefabManager.InvokeOnVanillaPrefabsAvailable();
    }

    // The main menu, then the world, each make an ObjectDB: the moments Jotunn hooks to add its items.
    public static void OpenMainMenu() => ItemManager.Instance.RegisterCustomData(new GameObject("_GameMain").AddComponent<ObjectDB>(), true);
    public static void OpenWorld() => ItemManager.Instance.RegisterCustomData(new GameObject("_GameMain").AddComponent<ObjectDB>(), false);

    // The plugin loaded, then the game up to a world.
    public static GameObject StartGame()
    {
        var plugin = LoadPlugin();
        MakePrefabs();
        OpenMainMenu();
        OpenWorld();
        return plugin;
    }

    // A player spawned in the world with the items put on in their slots, as the game does on equip; then a frame.
    public static VisEquipment SpawnPlayer(params string[] items)
    {
        var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player")).GetComponent<VisEquipment>();
        foreach (var item in items)
        {
            var type = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType;
            if (type == ItemType.Helmet) player.SetHelmetItem(item);
            if (type == ItemType.Chest) player.SetChestItem(item);
            if (type == ItemType.Legs) player.SetLegItem(item);
        }
        Frame(player);
        return player;
    }

    // One frame of the player's visuals.
    public static void Frame(VisEquipment player) => player.gameObject.SendMessage("Update");

    public static void Main(string[] args)
    {
        StartGame();
        var player = SpawnPlayer(args.Length > 0 ? args : new[] { Plugin.HelmId, Plugin.ChestId, Plugin.LegsId });
        Mesh shown = player.m_bodyModel.sharedMesh, full = player.m_models[0].m_mesh;
        Console.WriteLine($"Body mesh shown: '{shown.name}' {shown.GetIndexCount(0) / 3} triangles (full body '{full.name}' {full.GetIndexCount(0) / 3})");
    }
}
