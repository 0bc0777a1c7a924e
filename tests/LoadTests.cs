/*
 * Checks what loading the plugin does at once: it writes the config, logs the bundle and patches
 * three VisEquipment methods under the plugin GUID. It patches none of them when the bundle file
 * is absent.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using ObdaVo;
using Xunit;

public class LoadTests : GameTest
{
    private static readonly string[] Patched = { "Awake", "UpdateBaseModel", "UpdateEquipmentVisuals" };

    /// <summary>
    /// Gives the Harmony IDs patching the method; a method with no patch info gives an empty list.
    /// </summary>
    private static IEnumerable<string> Owners(string method) =>
        Harmony.GetPatchInfo(AccessTools.Method(typeof(VisEquipment), method))?.Owners ?? Enumerable.Empty<string>();

    [Fact]
    public void LoadBindsConfigLoadsBundleAndPatchesVisEquipment()
    {
        plugin = Host.LoadPlugin();

        Assert.Contains("HideCoveredBody = True", File.ReadAllText(ConfigPath));
        Assert.Contains("NHVJ: bundle loaded:", Log);
        Assert.Contains("assets=MELBERIO_BodyTemplate, MELBERIOJesterHelm_Visual", Log);
        foreach (var method in Patched)
            Assert.Contains(Plugin.PluginGUID, Owners(method));
    }

    [Fact]
    public void MissingBundleIsLoggedAndNothingIsPatched()
    {
        var bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "obdavo");
        // Moves the bundle next to the plugin assembly aside, and restores it in finally so later
        // tests still find it.
        File.Move(bundle, bundle + ".away");
        try { plugin = Host.LoadPlugin(); }
        finally { File.Move(bundle + ".away", bundle); }

        Assert.Contains("NHVJ: bundle missing: " + bundle, Log);
        foreach (var method in Patched)
            Assert.DoesNotContain(Plugin.PluginGUID, Owners(method));
    }
}
