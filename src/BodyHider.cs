/*
 * Hides the parts of the player's body mesh that sit under this mod's helmet, chest and leg pieces
 * by swapping the body renderer's sharedMesh for a copy with those triangles removed. The Awake
 * postfix captures a 53-bone skeleton. The UpdateEquipmentVisuals postfix builds a region mask
 * from the three worn item hashes and asks GetVariant for a mesh; GetVariant classifies the source
 * triangles once through Classify and caches the built copy per source and mask. The
 * UpdateBaseModel prefix skips the game's body update while a variant is shown and nothing else
 * changed, so the variant survives. The static dictionaries are shared by every VisEquipment
 * instance.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ObdaVo;

/// <summary>
/// Player-only body region hiding. While a piece of this armour is worn, the overlapping part of
/// the VisEquipment body mesh is hidden so it does not show through the armour. Armor stands are untouched.
///
/// Mechanism: the UpdateEquipmentVisuals postfix swaps in a cached low-index variant: classify the
/// source body mesh's triangles into head / torso+arms+hands / hips+legs+feet by dominant bone weight,
/// then rebuild per-submesh triangle lists without the removed regions' triangles. Variants are cached
/// per (source mesh, hide mask), and the source mesh is remembered so toggling back is free.
/// Meshes that are not CPU-readable are classified via the bundled template when it matches.
/// </summary>
public static class BodyHider
{
    /// <summary>
    /// Cached result of classifying one source mesh; when Ok is false, Tris and Region stay null
    /// and Info holds the reason.
    /// </summary>
    private sealed class Classified
    {
        public int[][] Tris;      // [submesh][tri*3] vertex indices
        public byte[][] Region;   // [submesh][tri] 1=head,2=torso+arms+hands,4=legs
        public bool Ok;
        public string Info;
    }

    /// <summary>
    /// Region bits combine into a hide mask, e.g. HEAD|LEGS = 5, and 7 hides all three regions.
    /// </summary>
    private const int HEAD = 1;
    private const int TORSO = 2;
    private const int LEGS = 4;

    // item prefab names of the armour pieces
    private static readonly int HelmHash = Plugin.HelmId.GetStableHashCode();
    private static readonly int ChestHash = Plugin.ChestId.GetStableHashCode();
    private static readonly int LegsHash = Plugin.LegsId.GetStableHashCode();

    /// <summary>
    /// Private VisEquipment fields read by name; the three item hashes are compared against the
    /// hash constants above to build the mask.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, int> fHelm =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> fChest =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> fLegs =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> fModelIndex =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_modelIndex");
    /// <summary>
    /// The model index the body currently shows, compared in the prefix against the index ModelNum
    /// reports.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, int> fCurModelIndex =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentModelIndex");
    private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> fNview =
        AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");

    // source mesh -> classified regions (Ok = false: unavailable, warned once)
    private static readonly Dictionary<Mesh, Classified> classified = new();
    // (srcMesh instance id <<8 | mask) -> cached variant mesh
    private static readonly Dictionary<long, Mesh> variants = new();
    // variant mesh -> the source it was built from (so the 'already a variant' check works)
    private static readonly Dictionary<Mesh, Mesh> variantSource = new();
    private static readonly Dictionary<Mesh, int> variantMask = new();
    /// <summary>
    /// Keyed by VisEquipment instance id, so a swap is logged only when that instance's mask
    /// changes.
    /// </summary>
    private static readonly Dictionary<int, int> lastLoggedMask = new();  // per VisEquipment instance
    /// <summary>
    /// Sources whose unavailability warning was already logged, so it appears once per mesh.
    /// </summary>
    private static readonly HashSet<Mesh> warned = new();
    // bones of a 53-bone player body, captured in Awake_Postfix or SelfTest
    private static Transform[] bonesForClassify;

    /// <summary>Which region a bone belongs to, by bone name; 0 if none.</summary>
    private static int Region(string bone)
    {
        // Leg names are tested before torso names, so "LeftUpLeg" maps to LEGS while "LeftForeArm"
        // ends with "Arm" and maps to TORSO; any name containing "Hand", finger bones included, is
        // TORSO, and unmatched or empty names give 0.
        if (bone == "Neck" || bone == "Head" || bone == "Jaw") return HEAD;
        if (bone == "Hips" || bone.EndsWith("UpLeg") || bone.EndsWith("Leg") ||
            bone.EndsWith("Foot") || bone.EndsWith("ToeBase")) return LEGS;
        if (bone.StartsWith("Spine") || bone.EndsWith("Shoulder") || bone.EndsWith("Arm") || bone.Contains("Hand")) return TORSO;
        return 0;
    }

    private static int ModelNum(VisEquipment ve)
    {
        // The local field is the fallback; when the network view has a ZDO, its stored model index
        // wins, defaulting to 0.
        int n = fModelIndex(ve);
        var nview = fNview(ve);
        if (nview != null && nview.GetZDO() != null) n = nview.GetZDO().GetInt(ZDOVars.s_modelIndex, 0);
        return n;
    }

    // ---------------- repatch decision ----------------

    [HarmonyPatch(typeof(VisEquipment), "UpdateBaseModel")]
    [HarmonyPrefix]
    private static bool UpdateBaseModel_Prefix(VisEquipment __instance)
    {
        // Any exception returns true, so the game's own update runs.
        try
        {
            var body = __instance.m_bodyModel;
            if (!body || __instance.m_models == null || __instance.m_models.Length == 0) return true;
            var sm = body.sharedMesh;
            // only a body showing one of our variants can skip the vanilla update
            if (!sm || !variantSource.TryGetValue(sm, out var src)) return true;
            // Example: a variant is shown, the current index is 0, ModelNum returns 0 and model
            // 0's mesh is the variant's source, so false is returned; if the player switched to
            // model 1, the indices differ and vanilla rebuilds.
            int idx = ModelNum(__instance);
            if (idx < 0 || idx >= __instance.m_models.Length) return true;
            // re-patch only when vanilla has something else to show (model change / different mesh);
            // with the same model whose mesh is the variant's source, skipping keeps the variant in place.
            return fCurModelIndex(__instance) != idx || __instance.m_models[idx].m_mesh != src;
        }
        catch { return true; }
    }

    // ---------------- swap ----------------

    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    [HarmonyPostfix]
    private static void UpdateEquipmentVisuals_Postfix(VisEquipment __instance)
    {
        try
        {
            // Only player bodies are changed; armor stands keep the full mesh.
            if (!__instance.m_isPlayer || __instance.m_isArmorStand) return;
            var body = __instance.m_bodyModel;
            if (!body) return;
            int mask = 0;
            // A missing config entry counts as enabled; a disabled setting leaves mask 0, which
            // restores the source mesh.
            if (Plugin.bodyHiding == null || Plugin.bodyHiding.Value)
            {
                // Example: this helmet and these legs worn with another chest gives 1|4 = 5.
                mask = (fHelm(__instance) == HelmHash ? HEAD : 0) |
                       (fChest(__instance) == ChestHash ? TORSO : 0) |
                       (fLegs(__instance) == LegsHash ? LEGS : 0);
            }

            var cur = body.sharedMesh;
            if (!cur) return;
            // A mesh that is not a registered variant is treated as its own source.
            if (!variantSource.TryGetValue(cur, out var src)) src = cur;  // cur is a variant -> its source
            // Nothing to hide and the original already shown means there is nothing to swap.
            if (mask == 0 && cur == src) return;

            // GetVariant can return null before bones are captured, or src when classification
            // failed; the check skips null and avoids reassigning the same mesh.
            var target = mask == 0 ? src : GetVariant(src, mask);
            if (target && cur != target)
            {
                body.sharedMesh = target;
                int inst = __instance.GetInstanceID();
                if (!lastLoggedMask.TryGetValue(inst, out int prev) || prev != mask)
                {
                    lastLoggedMask[inst] = mask;
                    Plugin.Log.LogInfo($"NHVJ body: {__instance.name} mask={MaskName(mask)} -> body mesh '{target.name}' " +
                                       $"({Tris(target)} tris, original '{src.name}' {Tris(src)})");
                }
            }
        }
        catch (System.Exception e) { Plugin.Log.LogError($"NHVJ body: {e}"); }
    }

    /// <summary>
    /// Example: mask 5 gives "head hips+legs+feet".
    /// </summary>
    private static string MaskName(int m) => m == 0 ? "none" :
        $"{(((m & HEAD) != 0) ? "head " : "")}{(((m & TORSO) != 0) ? "torso+arms+hands " : "")}{(((m & LEGS) != 0) ? "hips+legs+feet" : "")}";

    private static long Tris(Mesh m)
    {
        long t = 0;
        // Counts triangles as index count divided by three, e.g. 3000 indices give 1000.
        for (int s = 0; s < m.subMeshCount; s++) t += m.GetIndexCount(s) / 3;
        return t;
    }

    // ---------------- classification ----------------

    private static Classified Classify(Mesh src, Transform[] bones)
    {
        // Failed results are cached too, so an unusable mesh is checked only once.
        if (classified.TryGetValue(src, out var cached)) return cached;
        var res = new Classified();
        var mesh = src.isReadable ? src : null;
        // Bone weights of a non-readable mesh can't be read on the CPU, so the bundled template
        // stands in when its vertex count, submesh count and per-submesh index counts all match.
        if (!mesh && Plugin.BodyTemplate && Compatible(Plugin.BodyTemplate, src)) mesh = Plugin.BodyTemplate;
        if (!mesh)
        {
            res.Info = $"mesh '{src.name}' not CPU-readable and does not match the bundled template ({src.vertexCount} verts) -> body hiding unavailable for this model";
            classified[src] = res;
            return res;
        }

        var weights = mesh.boneWeights;
        // Bone names by bone index; missing bones become empty strings, which Region maps to 0.
        var names = bones.Select(b => b ? b.name : "").ToArray();
        // Per-vertex weight sums by column: 0 unclassified, 1 head, 2 torso+arms+hands, 3 legs.
        var vreg = new float[mesh.vertexCount, 5]; // 1,2,4 -> idx 1,2,3
        for (int v = 0; v < weights.Length; v++)
        {
            var w = weights[v];
            // Each of the four influences adds its weight to its bone's region column.
            Add(vreg, v, names, w.boneIndex0, w.weight0);
            Add(vreg, v, names, w.boneIndex1, w.weight1);
            Add(vreg, v, names, w.boneIndex2, w.weight2);
            Add(vreg, v, names, w.boneIndex3, w.weight3);
        }

        res.Tris = new int[mesh.subMeshCount][];
        res.Region = new byte[mesh.subMeshCount][];
        var counts = new int[5];
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            var tris = mesh.GetTriangles(s);
            res.Tris[s] = tris;
            var reg = new byte[tris.Length / 3];
            res.Region[s] = reg;
            for (int t = 0; t < reg.Length; t++)
            {
                // Strictly greater keeps the earlier region on ties, in HEAD, TORSO, LEGS order;
                // with all sums zero the triangle stays 0. Example: corner sums head 0.9, torso
                // 1.2, legs 0.9 give TORSO.
                int best = 0; float bestW = 0f;
                foreach (int r in new[] { HEAD, TORSO, LEGS })
                {
                    // Sums one region's weight over the triangle's three corner vertices.
                    float regionWeight = vreg[tris[t * 3], Idx(r)] + vreg[tris[t * 3 + 1], Idx(r)] + vreg[tris[t * 3 + 2], Idx(r)];
                    if (regionWeight > bestW) { bestW = regionWeight; best = r; }
                }
                reg[t] = (byte)best;
                counts[Idx(best)]++;
            }
        }
        res.Ok = true;
        res.Info = $"mesh '{src.name}' ({(mesh == src ? "readable" : "via bundled template")}) tris: head={counts[Idx(HEAD)]} " +
                   $"torso+arms+hands={counts[Idx(TORSO)]} hips+legs+feet={counts[Idx(LEGS)]} unclassified={counts[0]}";
        classified[src] = res;
        return res;
    }

    /// <summary>
    /// Maps a region bit to its vreg column; any other value, including 0, goes to column 0.
    /// </summary>
    private static int Idx(int r) => r switch { LEGS => 3, TORSO => 2, HEAD => 1, _ => 0 };

    private static void Add(float[,] vreg, int v, string[] names, int bi, float weight)
    {
        // Zero weights and bone indices outside the captured bone array are ignored.
        if (weight <= 0f || bi < 0 || bi >= names.Length) return;
        vreg[v, Idx(Region(names[bi]))] += weight;
    }

    private static bool Compatible(Mesh t, Mesh m)
    {
        // Only structural counts are compared; vertex data itself is not checked.
        if (t.vertexCount != m.vertexCount || t.subMeshCount != m.subMeshCount) return false;
        for (int s = 0; s < t.subMeshCount; s++) if (t.GetIndexCount(s) != m.GetIndexCount(s)) return false;
        return true;
    }

    // ---------------- variant cache ----------------

    private static Mesh GetVariant(Mesh src, int mask)
    {
        // Instance id shifted left by 8 with the mask in the low bits; id 1234 and mask 5 give
        // 1234*256+5 = 315909.
        long key = ((long)src.GetInstanceID() << 8) | (uint)mask;
        // A cached variant that was destroyed fails the truth check and is rebuilt.
        if (variants.TryGetValue(key, out var v) && v) return v;
        if (bonesForClassify == null) return null;  // VisEquipment.Awake hasn't run yet
        var cls = Classify(src, bonesForClassify);
        if (!cls.Ok)
        {
            if (warned.Add(src)) Plugin.Log.LogWarning($"NHVJ body: {cls.Info}");
            // Returning the source makes the postfix keep the original mesh.
            return src;
        }

        var readable = src.isReadable ? src : Plugin.BodyTemplate;
        // The copy comes from the same mesh that was classified, so the stored vertex indices line
        // up with its vertices.
        var m = Object.Instantiate(readable);
        m.name = src.name + "_NHVJ_" + mask;
        // Bounds are taken from the source and reapplied, since SetTriangles below is told not to
        // recalculate them.
        var bounds = src.bounds;
        int removed = 0;
        for (int s = 0; s < cls.Tris.Length; s++)
        {
            var tris = cls.Tris[s];
            var reg = cls.Region[s];
            var keep = new List<int>(tris.Length);
            for (int t = 0; t < reg.Length; t++)
            {
                // Unclassified triangles are kept under every mask; with mask 5 head triangles are
                // dropped and torso triangles (2 & 5 = 0) kept.
                if (reg[t] != 0 && (reg[t] & mask) != 0) { removed++; continue; }
                keep.Add(tris[t * 3]); keep.Add(tris[t * 3 + 1]); keep.Add(tris[t * 3 + 2]);
            }
            m.SetTriangles(keep, s, false);
        }
        m.bounds = bounds;
        // Passing false keeps the CPU copy, so the variant stays readable.
        m.UploadMeshData(false);
        variants[key] = m;
        // Registering the source lets the prefix and postfix recognise this mesh as a variant.
        variantSource[m] = src;
        variantMask[m] = mask;
        Plugin.Log.LogInfo($"NHVJ body: built variant '{m.name}' hidden {removed} tris ({MaskName(mask)}); {cls.Info}");
        return m;
    }

    // ---------------- bones for classification ----------------

    [HarmonyPatch(typeof(VisEquipment), "Awake")]
    [HarmonyPostfix]
    private static void Awake_Postfix(VisEquipment __instance)
    {
        // Only the first player body with exactly 53 bones is captured; its bone order is used to
        // read the weights of every source mesh.
        if (bonesForClassify == null && __instance.m_isPlayer && __instance.m_bodyModel &&
            __instance.m_bodyModel.bones.Length == 53)
            bonesForClassify = __instance.m_bodyModel.bones.ToArray();
    }

    // ---------------- self-test ----------------

    internal static void SelfTest(GameObject playerPrefab)
    {
        if (!playerPrefab) { Plugin.Log.LogWarning("NHVJ body selftest: Player prefab not found"); return; }
        var ve = playerPrefab.GetComponent<VisEquipment>();
        if (!ve || !ve.m_bodyModel) { Plugin.Log.LogWarning("NHVJ body selftest: Player VisEquipment/body missing"); return; }
        var smr = ve.m_bodyModel;
        Plugin.Log.LogInfo($"NHVJ body selftest: body renderer '{smr.name}' bones={smr.bones.Length} rootBone={(smr.rootBone ? smr.rootBone.name : "<null>")} " +
                           $"sharedMesh='{(smr.sharedMesh ? smr.sharedMesh.name : "<null>")}' models={(ve.m_models == null ? 0 : ve.m_models.Length)} " +
                           $"template={(Plugin.BodyTemplate ? Plugin.BodyTemplate.vertexCount + " verts" : "<none>")}");
        // Falls back to the prefab's bones when Awake has captured none, without the 53-bone
        // check.
        if (bonesForClassify == null) bonesForClassify = smr.bones.ToArray();
        var targets = (ve.m_models ?? new VisEquipment.PlayerModel[0])
            .Select(m => m.m_mesh).Where(m => (bool)m).ToList();
        // Without model meshes, the body's current mesh is tested instead.
        if (targets.Count == 0 && smr.sharedMesh) targets.Add(smr.sharedMesh);
        foreach (var m in targets)
        {
            Plugin.Log.LogInfo($"NHVJ body selftest: model mesh '{m.name}' verts={m.vertexCount} submeshes={m.subMeshCount} " +
                               $"tris={Tris(m)} readable={m.isReadable} templateCompatible={Plugin.BodyTemplate && Compatible(Plugin.BodyTemplate, m)}");
            // Masks 1 to 7 cover every non-empty combination, so all variants of this mesh are
            // built and cached up front.
            for (int mask = 1; mask <= 7; mask++) GetVariant(m, mask);
        }
    }
}
