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

    public static void Main(string[] args)
    {
        LoadPlugin();
        MakePrefabs();
    }
}
