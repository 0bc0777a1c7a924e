// The host: does BepInEx's and the game's part around the plugin.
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

    public static void Main(string[] args)
    {
        LoadPlugin();
    }
}
