using System;
using System.IO;
using HarmonyLib;
using Jotunn.Managers;
using ObdaVo;
using Xunit;
using Object = UnityEngine.Object;

// The game's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test loads the plugin as the example does, with the default config, and reads its log.
public abstract class GameTest : IDisposable
{
    protected static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.PluginGUID + ".cfg");
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();
    protected UnityEngine.GameObject plugin;

    protected GameTest()
    {
        // Deleting the file makes the plugin write and bind the default config.
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        // The item list is static and would otherwise carry items over from the last test.
        ItemManager.Instance.Items.Clear();
        Console.SetOut(log);
    }

    protected string Log => log.ToString();

    public void Dispose()
    {
        Console.SetOut(console);
        if (plugin) Object.Destroy(plugin);
        // Only this plugin's patches are removed, so the next load can patch again.
        new Harmony(Plugin.PluginGUID).UnpatchAll(Plugin.PluginGUID);
    }
}
