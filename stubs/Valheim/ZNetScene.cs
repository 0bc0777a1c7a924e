// Stand-in for Valheim's ZNetScene: it makes the game's prefabs that the mod reads, with blank art.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    // The game's armour shader, with the properties that its materials have.
    private static readonly Shader creature = new Shader("Custom/Creature", "_Color", "_MainTex", "_BumpMap", "_MetallicGlossMap",
        "_Glossiness", "_MetalGloss", "_Metallic", "_UseGlossmap", "_MetalColor", "_EmissionColor", "_EmissionMap", "_Hue", "_Saturation",
        "_Value", "_BumpScale");

    /// <summary>
    /// GetPrefab scans m_prefabs in order and returns the first live object with exactly that name,
    /// or null if none matches. Valheim's ZNetScene instead looks the name up in a table keyed by
    /// the name's stable hash, which its Awake fills. This stub keeps no such table, so prefabs
    /// added to m_prefabs later are still found.
    /// </summary>
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);

    private void Awake()
    {
        instance = this;
        Item("Iron", ItemType.Material, 0f, 1f, 0f);
        Item("DeerHide", ItemType.Material, 0f, 1f, 0f);
        Prefab("forge").AddComponent<CraftingStation>();
        Worn(Item("HelmetBronze", ItemType.Helmet, 4f, 2f, 0f), false, new Vector3(0.4f, 0.4f, 0.4f));
        Worn(Item("ArmorBronzeChest", ItemType.Chest, 8f, 15f, -0.05f), true, new Vector3(0.8f, 0.2f, 0.6f));
        Worn(Item("ArmorBronzeLegs", ItemType.Legs, 8f, 15f, -0.05f), true, new Vector3(0.5f, 0.2f, 0.7f));
        Item("HelmetIron", ItemType.Helmet, 14f, 3f, 0f);
        Item("ArmorIronChest", ItemType.Chest, 20f, 20f, -0.05f);
        Item("ArmorIronLegs", ItemType.Legs, 20f, 20f, -0.05f);
        Player();
    }

    private GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        m_prefabs.Add(prefab);
        return prefab;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static Mesh Box(string name, Vector3 size) => new Mesh { name = name, vertices = new[] { Vector3.zero, size } };

    private ItemDrop Item(string name, ItemType type, float armor, float weight, float movement)
    {
        var drop = Prefab(name).AddComponent<ItemDrop>();
        var s = drop.m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_itemType = type;
        s.m_armor = armor;
        s.m_armorPerLevel = armor / 4f;
        s.m_weight = weight;
        s.m_movementModifier = movement;
        s.m_useDurability = armor > 0f;
        s.m_maxDurability = 200f + 50f * armor;
        s.m_maxQuality = armor > 0f ? 4 : 1;
        return drop;
    }

    // The worn visual under attach (rigid) or attach_skin (skinned), and the ground visual beside it.
    private static void Worn(ItemDrop drop, bool skinned, Vector3 groundSize)
    {
        var material = new Material(creature) { name = drop.name + "_mat" };
        var worn = Child(Child(drop.gameObject, skinned ? "attach_skin" : "attach"), drop.name + "_worn");
        Renderer renderer = skinned ? worn.AddComponent<SkinnedMeshRenderer>() : worn.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        if (renderer is SkinnedMeshRenderer smr) smr.sharedMesh = Box(worn.name, Vector3.one);
        else worn.AddComponent<MeshFilter>().sharedMesh = Box(worn.name, Vector3.one);
        var ground = Child(drop.gameObject, "log");
        ground.transform.localPosition = new Vector3(0f, 0.1f, 0f);
        ground.AddComponent<MeshFilter>().sharedMesh = Box(drop.name + "_ground", groundSize);
        ground.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    // The player: a body on the 53-bone rig, and two body models.
    private void Player()
    {
        var player = Prefab("Player");
        player.AddComponent<ZNetView>();
        var visual = Child(player, "Visual");
        var armature = Child(visual, "Armature");
        var bones = new List<string> { "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head", "Jaw" };
        foreach (var side in new[] { "Left", "Right" })
        {
            bones.AddRange(new[] { "Shoulder", "Arm", "ForeArm", "Hand" }.Select(b => side + b));
            foreach (var finger in new[] { "Thumb", "Index", "Middle", "Ring", "Pinky" })
                for (int i = 1; i <= 3; i++) bones.Add(side + "Hand" + finger + i);
            bones.AddRange(new[] { "UpLeg", "Leg", "Foot", "ToeBase" }.Select(b => side + b));
        }
        var body = Child(visual, "body").AddComponent<SkinnedMeshRenderer>();
        body.bones = bones.Select(b => Child(armature, b).transform).ToArray();
        body.rootBone = body.bones[0];
        var ve = player.AddComponent<VisEquipment>();
        ve.m_isPlayer = true;
        ve.m_bodyModel = body;
        ve.m_models = new[] { Body("body_male", 1), Body("body_female", 2) }.Select(m => new VisEquipment.PlayerModel { m_mesh = m }).ToArray();
        body.sharedMesh = ve.m_models[0].m_mesh;
    }

    // Triangles for each bone, their vertices weighted mostly to it and partly to the next bone.
    private static Mesh Body(string name, int trianglesPerBone)
    {
        var vertices = new List<Vector3>();
        var weights = new List<BoneWeight>();
        for (int b = 0; b < 53; b++)
            for (int v = 0; v < 3 * trianglesPerBone; v++)
            {
                vertices.Add(new Vector3(b, v, 0f));
                weights.Add(new BoneWeight { boneIndex0 = b, weight0 = 0.7f, boneIndex1 = (b + 1) % 53, weight1 = 0.3f });
            }
        var mesh = new Mesh { name = name, vertices = vertices.ToArray(), boneWeights = weights.ToArray() };
        mesh.SetTriangles(Enumerable.Range(0, vertices.Count).ToList(), 0, true);
        return mesh;
    }
}
