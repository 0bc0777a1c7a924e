/*
 * Drives a spawned player through equipping, unequipping and a model change, and checks which body
 * mesh the renderer shows. Worn pieces set the number after NHVJ: helm 1, chest 2, legs 4, as the
 * cases 1, 3, 6 and 7 show.
 */
using System.Linq;
using System.Text.RegularExpressions;
using ObdaVo;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class BodyTests : GameTest
{
    /// <summary>
    /// Name plus triangle count, which is the submesh 0 index count over three. The full male body
    /// has 53 triangles: head 3, torso+arms+hands 41, hips+legs+feet 9.
    /// </summary>
    private static string Shown(VisEquipment player) => $"{player.m_bodyModel.sharedMesh.name} {player.m_bodyModel.sharedMesh.GetIndexCount(0) / 3}";

    private static Mesh Unreadable(Mesh mesh)
    {
        var copy = Object.Instantiate(mesh);
        // Passing true frees the CPU copy, so the mesh can no longer be read back.
        copy.UploadMeshData(true);
        return copy;
    }

    [Fact]
    public void WornPiecesHideTheirRegionsAcrossFramesAndModels()
    {
        plugin = Host.StartGame();
        var player = Host.SpawnPlayer(Plugin.HelmId);
        Assert.Equal("body_male_NHVJ_1 50", Shown(player));

        player.SetChestItem(Plugin.ChestId);
        player.SetLegItem(Plugin.LegsId);
        Host.Frame(player);
        Host.Frame(player);
        // Helm, chest and legs together hide 3+41+9, all 53 triangles. Two frames check that the
        // variant still holds after more than one update.
        Assert.Equal("body_male_NHVJ_7 0", Shown(player));

        player.SetHelmetItem("");
        Host.Frame(player);
        // Without the helm, the head's 3 triangles come back.
        Assert.Equal("body_male_NHVJ_6 3", Shown(player));

        player.SetModel(1);
        Host.Frame(player);
        Host.Frame(player);
        // The female model gets its own variant, with its own count.
        Assert.Equal("body_female_NHVJ_6 6", Shown(player));

        player.SetChestItem("");
        player.SetLegItem("");
        Host.Frame(player);
        // With nothing worn, the model's own full mesh instance is shown again.
        Assert.Same(player.m_models[1].m_mesh, player.m_bodyModel.sharedMesh);
    }

    [Fact]
    public void ArmourStandsAndHidingTurnedOffKeepTheWholeBody()
    {
        plugin = Host.StartGame();
        var stand = Host.SpawnPlayer();
        stand.m_isArmorStand = true;
        stand.SetChestItem(Plugin.ChestId);
        Host.Frame(stand);
        // An armour stand keeps all 53 triangles although a chest is worn.
        Assert.Equal("body_male 53", Shown(stand));

        Plugin.bodyHiding.Value = false;
        Assert.Equal("body_male 53", Shown(Host.SpawnPlayer(Plugin.HelmId, Plugin.ChestId, Plugin.LegsId)));
    }

    [Fact]
    public void AnUnreadableBodyIsWarnedOnceWithoutAMatchingTemplateElseGoesThroughIt()
    {
        plugin = Host.StartGame();
        var player = Host.SpawnPlayer(Plugin.HelmId);
        var full = player.m_models[0].m_mesh;
        var locked = player.m_bodyModel.sharedMesh = player.m_models[0].m_mesh = Unreadable(full);
        Host.Frame(player);
        player.SetChestItem(Plugin.ChestId);
        Host.Frame(player);
        Assert.Same(locked, player.m_bodyModel.sharedMesh);
        // Two frames ran with the unreadable body, but the warning is logged once.
        Assert.Single(Regex.Matches(Log, "not CPU-readable and does not match the bundled template"));

        Plugin.BodyTemplate = Object.Instantiate(full);
        player.m_bodyModel.sharedMesh = player.m_models[0].m_mesh = Unreadable(full);
        Host.Frame(player);
        // 53 minus head 3 and torso 41 leaves 9. The name comes from the instantiated template.
        Assert.Equal("body_male(Clone)_NHVJ_3 9", Shown(player));
        Assert.Contains("(via bundled template) tris: head=3 torso+arms+hands=41 hips+legs+feet=9", Log);
    }
}
