// The host: does BepInEx's and the game's part around the plugin.
using Jotunn.Managers;
using ObdaVo;
using UnityEngine;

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

    public static void Main(string[] args)
    {
        LoadPlugin();
        MakePrefabs();
        OpenMainMenu();
        OpenWorld();
    }
}
