/*
 * Loads an asset bundle from the plugin's own folder and turns three vanilla bronze armor prefabs
 * into new items: clones with bundled worn and ground meshes, stats copied from their iron
 * counterparts, and an optional material rebuild on the vanilla shader. Awake binds the config,
 * fills one Garment record per item from the bundle, applies the BodyHider patches and subscribes
 * to the game-data events. RegisterItems then builds each item in order: stats, then
 * SwapWornVisual, then SwapDropVisual. SwapWornVisual leaves removedVisualBounds and the material
 * array for SwapDropVisual to use on the same garment. The item-registered events later overwrite
 * stats and the fallback recipe with the game's iron data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ObdaVo
{
    /// <summary>
    /// The dependency attribute makes BepInEx load Jotunn first and require at least version 2.30.2
    /// of it.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string PluginGUID = "com.evdabex.vlcejesterarmor";
        public const string PluginName = "SELVOLIN VLCE Jester Armor";
        public const string PluginVersion = "1.0.0";
        /// <summary>
        /// Resolved against the directory of this plugin's assembly, not the game's working
        /// directory.
        /// </summary>
        private const string BundleFile = "obdavo";

        /// <summary>
        /// The item ids are also asset name prefixes: Awake loads "&lt;id&gt;_Visual",
        /// "&lt;id&gt;_Drop" and "&lt;id&gt;_Icon" from the bundle for each one.
        /// </summary>
        public const string HelmId = "MELBERIOJesterHelm";
        public const string ChestId = "ObdaVo";
        public const string LegsId = "MELBERIOJesterLegguards";

        /// <summary>
        /// Set at the start of Awake.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Kept static so the static CopyVanillaStats can log.
        /// </summary>
        internal static ManualLogSource Log;

        private ConfigEntry<bool> useVanillaShader;
        private ConfigEntry<bool> hideHair;
        private ConfigEntry<bool> hideBeard;
        /// <summary>
        /// Unlike the other entries it is internal static, so it can be read without the plugin
        /// instance.
        /// </summary>
        internal static ConfigEntry<bool> bodyHiding;
        private ConfigEntry<float> baseSmooth;
        private ConfigEntry<float> metalSmooth;
        private ConfigEntry<float> metallic;
        private ConfigEntry<float> albedoMul;

        private AssetBundle bundle;

        /// <summary>
        /// Stays null when the bundle has no template object or the object has no MeshFilter.
        /// </summary>
        internal static Mesh BodyTemplate;

        /// <summary>
        /// Holds one item's data. The initializer fixes the ids and texts, Awake fills the asset
        /// fields, RegisterItem fills Recipe, and ApplyVanillaIronData reads Recipe later.
        /// </summary>
        private sealed class Garment
        {
            public string Item;
            /// <summary>
            /// Vanilla prefab that is cloned to give the new item its components and hierarchy.
            /// </summary>
            public string BaseItem;
            /// <summary>
            /// Vanilla prefab whose shared stats and game recipe are copied onto the new item.
            /// </summary>
            public string StatsFrom;
            public string DisplayName;
            public string Description;
            /// <summary>
            /// Used only by the forge fallback recipe built in RegisterItem.
            /// </summary>
            public int MinStationLevel;
            /// <summary>
            /// Null when the bundle lacks the asset. RegisterItems then skips the garment.
            /// </summary>
            public GameObject Visual;
            public GameObject Drop;
            public Sprite Icon;
            /// <summary>
            /// Stays null if registration fails, so ApplyVanillaIronData skips the garment.
            /// </summary>
            public CustomRecipe Recipe;
        }

        /// <summary>
        /// Every loop over this array keeps the same order: helm, chest, legguards.
        /// </summary>
        private readonly Garment[] garments =
        {
            new Garment
            {
                Item = HelmId, BaseItem = "HelmetBronze", StatsFrom = "HelmetIron", MinStationLevel = 1,
                DisplayName = "VLCE Jester Helm",
                Description = "A black and bronze jester helm veined with purple chaos fissures. Protects like an iron helmet.",
            },
            new Garment
            {
                Item = ChestId, BaseItem = "ArmorBronzeChest", StatsFrom = "ArmorIronChest", MinStationLevel = 2,
                DisplayName = "VLCE Jester Armor",
                Description = "Black and bronze jester armor with gauntlets, veined with purple chaos fissures. Protects like iron scale mail.",
            },
            new Garment
            {
                Item = LegsId, BaseItem = "ArmorBronzeLegs", StatsFrom = "ArmorIronLegs", MinStationLevel = 2,
                DisplayName = "VLCE Jester Legguards",
                Description = "Black and bronze jester legguards and boots, veined with purple chaos fissures. Protects like iron greaves.",
            },
        };

        /// <summary>
        /// Any exception is logged and the rest of Awake is skipped. If the bundle is missing or
        /// fails to load, the early returns also skip the Harmony patches and the event
        /// subscriptions, so no items are registered.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            try
            {
                // Visual config: Custom/Creature material replacement on the equipped item.
                useVanillaShader = Config.Bind("Visual", "UseVanillaArmorShader", true,
                    "true: Custom/Creature copy of the vanilla armor material (matte values below). false: bundled Unity Standard materials. Restart required.");
                // These visual values are read only when BuildMaterials runs during registration,
                // which is why their descriptions ask for a restart.
                baseSmooth = Config.Bind("Visual", "BaseSmoothness", 0.12f,
                    "Custom/Creature _Glossiness (black armor / leather / purple). 0.12 = roughness 0.88. Restart required.");
                metalSmooth = Config.Bind("Visual", "MetalSmoothness", 0.45f,
                    "Custom/Creature _MetalGloss (bronze areas of the metal mask). 0.45 = roughness 0.55. Restart required.");
                metallic = Config.Bind("Visual", "Metallic", 0.50f,
                    "Custom/Creature _Metallic (multiplies the bronze metal mask; black areas are 0 in the mask). Restart required.");
                albedoMul = Config.Bind("Visual", "AlbedoMultiply", 0.9f,
                    "Grey multiply on the albedo (_Color). 1 = unchanged. Keep >= 0.8 so the purple fissures stay readable. Restart required.");

                // Read once in RegisterItem and written into the helm's shared data, so a change
                // needs a restart.
                hideHair = Config.Bind("Helm", "HideHair", true, "Helm hides hair (vanilla m_helmetHideHair). Restart required.");
                hideBeard = Config.Bind("Helm", "HideBeard", true,
                    "Helm hides beard (vanilla m_helmetHideBeard). The helm also hides the head/face body geometry. Restart required.");
                bodyHiding = Config.Bind("Body", "HideCoveredBody", true,
                    "Hide covered vanilla body regions (helm: head/neck; armor: torso+arms+hands; legguards: hips+legs+feet). Takes effect on the next equipment change.");

                // Assembly.Location gives the plugin DLL path. The bundle file must sit beside it.
                string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                string path = Path.Combine(dir, BundleFile);
                if (!File.Exists(path)) { Logger.LogError("NHVJ: bundle missing: " + path); return; }
                bundle = AssetUtils.LoadAssetBundle(path);
                if (!bundle) { Logger.LogError("NHVJ: failed to load bundle " + path); return; }
                // Lists every asset name in the bundle so naming mismatches show up in the log.
                Logger.LogInfo("NHVJ: bundle loaded: " + path + " assets=" + string.Join(", ", bundle.GetAllAssetNames()));

                GameObject tpl = bundle.LoadAsset<GameObject>("MELBERIO_BodyTemplate");
                // Unity's overloaded bool test treats a missing asset as false. The template is
                // used only if it carries a MeshFilter.
                if (tpl && tpl.GetComponent<MeshFilter>())
                {
                    BodyTemplate = tpl.GetComponent<MeshFilter>().sharedMesh;
                    tpl.name = "MELBERIO_BodyTemplateRuntime";
                }

                foreach (Garment g in garments)
                {
                    // For the chest the lookups are "ObdaVo_Visual", "ObdaVo_Drop" and
                    // "ObdaVo_Icon".
                    g.Visual = bundle.LoadAsset<GameObject>(g.Item + "_Visual");
                    g.Drop = bundle.LoadAsset<GameObject>(g.Item + "_Drop");
                    g.Icon = bundle.LoadAsset<Sprite>(g.Item + "_Icon");
                    // The icon is optional, but a garment needs both the worn and the drop asset.
                    // Otherwise it is left unfilled and RegisterItems skips it.
                    if (!g.Visual || !g.Drop)
                    {
                        Logger.LogError("NHVJ: bundle is missing visual/drop for " + g.Item);
                        continue;
                    }
                    g.Visual.name = g.Item + "_VisualRuntime";
                    g.Drop.name = g.Item + "_DropRuntime";
                    Logger.LogInfo("NHVJ: " + g.Item + " assets: visual=" + g.Visual.name + " drop=" + g.Drop.name + " icon=" + (g.Icon ? g.Icon.name : "<none>"));
                }

                harmony = new Harmony(PluginGUID);
                // Applies only the patch methods declared on the BodyHider type, not every patch
                // in the assembly.
                harmony.PatchAll(typeof(BodyHider));
                Logger.LogInfo("NHVJ: Harmony patches: " + string.Join(", ", harmony.GetPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToArray()));

                // Registration runs only once real (vanilla) materials exist.
                PrefabManager.OnVanillaPrefabsAvailable += RegisterItems;
                // Both events feed ApplyVanillaIronData. The first passes false, which only
                // suppresses the missing-recipe warning.
                ItemManager.OnItemsRegisteredFejd += OnItemsRegisteredFejd;
                ItemManager.OnItemsRegistered += OnItemsRegistered;
            }
            catch (Exception e)
            {
                Logger.LogError("NHVJ: Awake failed: " + e);
            }
        }

        /// <summary>
        /// Runs once vanilla prefabs exist, so the base, stats and material prefabs can be looked
        /// up.
        /// </summary>
        private void RegisterItems()
        {
            // Unsubscribes first, so a later raise of the event cannot register the items a second
            // time.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterItems;
            foreach (Garment g in garments)
            {
                if (!g.Visual || !g.Drop) continue;
                RegisterItem(g);
            }
            try
            {
                // Has its own try block, so a failing self test is logged without undoing the
                // items already registered.
                BodyHider.SelfTest(PrefabManager.Instance.GetPrefab("Player"));
            }
            catch (Exception e)
            {
                Logger.LogError("NHVJ: body-hiding self test failed: " + e);
            }
        }

        /// <summary>
        /// Steps: validate the vanilla prefabs, build the fallback config, clone, copy stats, set
        /// the helm hair flags, swap the worn and then the ground visual, set icons, register. Any
        /// throw along the way lands in the catch, which destroys the clone so no half-built prefab
        /// remains.
        /// </summary>
        private void RegisterItem(Garment g)
        {
            CustomItem ci = null;
            try
            {
                GameObject basePrefab = PrefabManager.Instance.GetPrefab(g.BaseItem);
                if (!basePrefab) throw new InvalidOperationException("vanilla base prefab missing: " + g.BaseItem);
                // Rejects a second registration under an existing prefab name instead of cloning
                // again.
                if (PrefabManager.Instance.GetPrefab(g.Item)) throw new InvalidOperationException("prefab name already taken: " + g.Item);

                GameObject statsPrefab = PrefabManager.Instance.GetPrefab(g.StatsFrom);
                ItemDrop statsDrop = statsPrefab ? statsPrefab.GetComponent<ItemDrop>() : null;
                if (!statsDrop) throw new InvalidOperationException("vanilla stats prefab missing: " + g.StatsFrom);

                // Fallback recipe; replaced by the vanilla iron recipe once the items are registered.
                ItemConfig cfg = new ItemConfig();
                cfg.Name = g.DisplayName;
                cfg.Description = g.Description;
                cfg.CraftingStation = "forge";
                cfg.MinStationLevel = g.MinStationLevel;
                // Fallback cost: 20 Iron plus 5 more per upgrade level, and 2 DeerHide with no
                // per-level increase. Both are recovered. ApplyVanillaIronData replaces these when
                // the game recipe is found.
                cfg.Requirements = new[]
                {
                    new RequirementConfig { Item = "Iron", Amount = 20, AmountPerLevel = 5, Recover = true },
                    new RequirementConfig { Item = "DeerHide", Amount = 2, AmountPerLevel = 0, Recover = true },
                };
                if (g.Icon) cfg.Icons = new[] { g.Icon };

                // Jotunn clones BaseItem under the new name and builds the recipe from cfg.
                ci = new CustomItem(g.Item, g.BaseItem, cfg);
                if (!ci.ItemPrefab || !ci.ItemDrop) throw new InvalidOperationException("failed to clone " + g.BaseItem);

                ItemDrop.ItemData.SharedData sd = ci.ItemDrop.m_itemData.m_shared;
                // Cleared, so the clone keeps no armor material reference from the bronze base.
                sd.m_armorMaterial = null;

                CopyVanillaStats(sd, statsDrop.m_itemData.m_shared, g);

                // Only the helm gets the hair and beard settings. The chest and legs keep the
                // flags cloned from their bronze base.
                if (g.Item == HelmId)
                {
                    sd.m_helmetHideHair = hideHair.Value ? ItemDrop.ItemData.HelmetHairType.Hidden : ItemDrop.ItemData.HelmetHairType.Default;
                    sd.m_helmetHideBeard = hideBeard.Value ? ItemDrop.ItemData.HelmetHairType.Hidden : ItemDrop.ItemData.HelmetHairType.Default;
                }

                // Must run before SwapDropVisual. It sets removedVisualBounds, which
                // SwapDropVisual falls back on, and returns the materials the ground visual
                // reuses.
                Material[] customMats = SwapWornVisual(ci.ItemPrefab, g);
                SwapDropVisual(ci.ItemPrefab, g, customMats);

                // Writes the icon onto the shared data directly, besides passing it through the
                // item config.
                if (g.Icon) sd.m_icons = new[] { g.Icon };

                if (ci.Recipe == null || ci.Recipe.Recipe == null)
                    Logger.LogWarning("NHVJ: " + g.Item + ": no recipe was created");
                // Kept even when null, so ApplyVanillaIronData can tell a garment with no recipe
                // to update.
                g.Recipe = ci.Recipe;

                if (!ItemManager.Instance.AddItem(ci)) throw new InvalidOperationException("ItemManager rejected " + g.Item);
                Logger.LogInfo("NHVJ: " + g.Item + " registered: '" + g.DisplayName + "' type=" + sd.m_itemType + " " + StatsText(sd)
                               + " hideHair=" + sd.m_helmetHideHair + " hideBeard=" + sd.m_helmetHideBeard + " (stats from " + g.StatsFrom
                               + ", fallback recipe forge " + g.MinStationLevel + ": Iron 20 (+5), DeerHide 2)");
            }
            catch (Exception e)
            {
                Logger.LogError("NHVJ: " + g.Item + " registration failed: " + e);
                // Destroy is deferred to the end of the frame, unlike the DestroyImmediate calls
                // used while the clone is being edited.
                if (ci != null && ci.ItemPrefab) Destroy(ci.ItemPrefab);
            }
        }

        // Replaces the clone's worn-equip visual. The cloned attach/attach_skin children are removed
        // and a fresh attach_skin holding the bundled skinned mesh is added.
        private Material[] SwapWornVisual(GameObject clone, Garment g)
        {
            // The first material found on a removed vanilla visual. It is replaced by the bronze
            // chest's skinned material when it is missing or not on Custom/Creature.
            Material bronze = null;
            int layer = clone.layer;
            // Reset for each garment, so the bounds of an earlier garment are never reused.
            removedVisualBounds = null;

            // Collected first, because destroying children while enumerating clone.transform would
            // change the enumeration.
            List<Transform> oldAttach = new List<Transform>();
            foreach (Transform child in clone.transform)
            {
                if (child.name == "attach" || child.name == "attach_skin") oldAttach.Add(child);
            }
            foreach (Transform old in oldAttach)
            {
                Renderer r = old.GetComponentInChildren<Renderer>(true);
                if (r && r.sharedMaterial && !bronze) bronze = r.sharedMaterial;
                // When there are several attach children, the layer of the last one processed
                // wins.
                layer = old.gameObject.layer;
                MeshFilter oldMf = old.GetComponentInChildren<MeshFilter>(true);
                // Records only the first mesh found. Its bounds are mapped from mesh space to
                // world and then into the clone's local space.
                if (oldMf && oldMf.sharedMesh && !removedVisualBounds.HasValue)
                    removedVisualBounds = ToSpace(oldMf.sharedMesh.bounds, clone.transform.worldToLocalMatrix * oldMf.transform.localToWorldMatrix);
                Logger.LogInfo("NHVJ: " + g.Item + ": vanilla '" + old.name + "' activeSelf=" + old.gameObject.activeSelf);
                Logger.LogInfo("NHVJ: " + g.Item + ": removing vanilla '" + old.name + "' (renderer " + (r ? r.name + " mat " + (r.sharedMaterial ? r.sharedMaterial.name + " [" + r.sharedMaterial.shader.name + "]" : "-") : "-") + ")");
                DestroyImmediate(old.gameObject);
            }

            // The vanilla shader template comes from the bronze chest's attach_skin when the
            // clone's own material is unusable.
            if (!bronze || bronze.shader.name != "Custom/Creature")
            {
                GameObject bronzeArmor = PrefabManager.Instance.GetPrefab("ArmorBronzeChest");
                SkinnedMeshRenderer bsk = bronzeArmor
                    ? bronzeArmor.transform.Find("attach_skin")?.GetComponentInChildren<SkinnedMeshRenderer>(true)
                    : null;
                if (bsk) bronze = bsk.sharedMaterial; // vanilla bronze armor material
            }

            GameObject newAttach = new GameObject("attach_skin");
            newAttach.transform.SetParent(clone.transform, false);
            newAttach.layer = layer;
            // The equip code is expected to activate this object. It starts inactive like the
            // object it replaces.
            newAttach.SetActive(false); // inactive by default

            // Instantiated only so the children of its attach_skin can be taken. The rest of the
            // instance is destroyed right after.
            GameObject inst = Instantiate(g.Visual, clone.transform, false);
            Transform armorAttach = inst.transform.Find("attach_skin");
            if (!armorAttach)
            {
                DestroyImmediate(inst);
                throw new InvalidOperationException(g.Item + " visual has no attach_skin");
            }
            // Copied to a list, because reparenting removes children from armorAttach while it is
            // being enumerated.
            List<Transform> moved = new List<Transform>();
            foreach (Transform t in armorAttach) moved.Add(t);
            foreach (Transform t in moved) t.SetParent(newAttach.transform, false);
            DestroyImmediate(inst);

            // Includes newAttach itself, so the whole worn hierarchy sits on the layer of the
            // removed vanilla visual.
            foreach (Transform t in newAttach.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;

            SkinnedMeshRenderer smr = newAttach.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // The bundled visual must carry a skinned mesh under attach_skin. If not, the throw
            // makes RegisterItem discard the clone.
            if (!smr || !smr.sharedMesh) throw new InvalidOperationException("custom SkinnedMeshRenderer missing after swap");

            Material[] mats = BuildMaterials(smr.sharedMaterials, bronze, g);
            smr.sharedMaterials = mats;

            Logger.LogInfo("NHVJ: " + g.Item + ": worn visual: attach_skin/" + smr.name + " mesh=" + smr.sharedMesh.name + " verts=" + smr.sharedMesh.vertexCount
                           + " bones=" + smr.bones.Length + " rootBone=" + (smr.rootBone ? smr.rootBone.name : "<null>")
                           + " materials=" + string.Join(", ", mats.Select(m => m.name + " [" + m.shader.name + "]").ToArray()));
            return mats;
        }

        /// <summary>
        /// Returns the bundled array unchanged when the option is off or the template is unusable.
        /// Otherwise it returns one Custom/Creature copy per bundled slot, in the same order and
        /// count.
        /// </summary>
        private Material[] BuildMaterials(Material[] bundled, Material vanilla, Garment g)
        {
            if (!useVanillaShader.Value) return bundled; // standard materials from the bundle

            // The template must have a supported shader with both _MainTex and _MetallicGlossMap,
            // or the bundled Standard materials are kept.
            if (!vanilla || !vanilla.shader || !vanilla.shader.isSupported || !vanilla.HasProperty("_MainTex") || !vanilla.HasProperty("_MetallicGlossMap"))
            {
                Logger.LogWarning("NHVJ: " + g.Item + ": Custom/Creature template unavailable; using bundled Standard materials");
                return bundled;
            }

            Logger.LogInfo("NHVJ: " + g.Item + ": BEFORE (vanilla " + vanilla.name + " [" + vanilla.shader.name + "]): " + Props(vanilla));

            Material[] result = new Material[bundled.Length];
            for (int i = 0; i < bundled.Length; i++)
            {
                Material src = bundled[i];
                Material m = new Material(vanilla); // copy of the vanilla material
                // For example, a bundled "Armor_Mat" becomes "Armor_Creature".
                m.name = src.name.Replace("_Mat", "") + "_Creature";
                m.SetTexture("_MainTex", src.GetTexture("_MainTex"));
                m.SetTexture("_BumpMap", src.GetTexture("_BumpMap"));
                m.SetTexture("_MetallicGlossMap", src.GetTexture("_MetallicGlossMap"));
                // Clamped to 0.5 to 1. A value of 0.9 gives _Color (0.9, 0.9, 0.9, 1), 0.3 becomes
                // 0.5 and 1.2 becomes 1.
                float mul = Mathf.Clamp(albedoMul.Value, 0.5f, 1f); // keep fissure purple readable after multiply
                Set(m, "_Color", new Color(mul, mul, mul, 1f));
                // Each of these three config values is clamped to 0 to 1 before it is written.
                Set(m, "_Metallic", Mathf.Clamp01(metallic.Value));          // multiplies the bronze mask
                Set(m, "_MetalGloss", Mathf.Clamp01(metalSmooth.Value));     // bronze areas
                Set(m, "_Glossiness", Mathf.Clamp01(baseSmooth.Value));      // black/leather/purple areas
                Set(m, "_UseGlossmap", 0f);
                Set(m, "_MetalColor", Color.white);
                // Emission is cleared in both colour and map, so no glow is inherited from the
                // vanilla template.
                Set(m, "_EmissionColor", Color.black);
                if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
                // The hue, saturation and value settings copied from the template are zeroed.
                Set(m, "_Hue", 0f);
                Set(m, "_Saturation", 0f);
                Set(m, "_Value", 0f);
                if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 1f);
                // Every created material is also kept in runtimeMaterials.
                runtimeMaterials.Add(m);
                result[i] = m;
                Logger.LogInfo("NHVJ: " + g.Item + ": AFTER " + m.name + ": " + Props(m) + " _MainTex=" + TexName(m, "_MainTex") + " _BumpMap=" + TexName(m, "_BumpMap") + " _MetallicGlossMap=" + TexName(m, "_MetallicGlossMap"));
            }
            return result;
        }

        /// <summary>
        /// The helpers write only properties the material's shader declares, so templates without a
        /// given property are left alone.
        /// </summary>
        private static void Set(Material m, string p, float v) { if (m.HasProperty(p)) m.SetFloat(p, v); }
        private static void Set(Material m, string p, Color v) { if (m.HasProperty(p)) m.SetColor(p, v); }

        /// <summary>
        /// Builds a log line of whichever gloss, metal and colour properties the material has.
        /// </summary>
        private static string Props(Material m)
        {
            string s = string.Join(" ", new[] { "_Glossiness", "_MetalGloss", "_Metallic", "_UseGlossmap", "_BumpScale" }
                .Where(m.HasProperty).Select(p => p + "=" + m.GetFloat(p).ToString("0.###")).ToArray());
            return s + (m.HasProperty("_Color") ? " _Color=" + m.GetColor("_Color") : "")
                     + (m.HasProperty("_MetalColor") ? " _MetalColor=" + m.GetColor("_MetalColor") : "");
        }

        /// <summary>
        /// Tells a missing property ("&lt;no prop&gt;") apart from an empty texture slot
        /// ("&lt;null&gt;").
        /// </summary>
        private static string TexName(Material m, string p)
        {
            if (!m.HasProperty(p)) return "<no prop>";
            Texture t = m.GetTexture(p);
            return t ? t.name : "<null>";
        }

        // Ground visual: hides the vanilla ground renderers and adds the bundled {Item}_DropVisual,
        // fitted to the bounds of the hidden vanilla visual.
        private void SwapDropVisual(GameObject clone, Garment g, Material[] mats)
        {
            // Looks only at mesh renderers outside any attach hierarchy, so the worn visual added
            // earlier is never treated as a ground visual.
            List<MeshRenderer> oldRs = clone.GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => !IsUnderAttach(r.transform, clone.transform) && r.GetComponent<MeshFilter>() && r.GetComponent<MeshFilter>().sharedMesh).ToList();
            Bounds oldBounds;
            Transform attachRoot;
            int layer;
            string source;
            // The size reference comes from the vanilla ground renderers if any exist, otherwise
            // from the removed worn mesh. With neither, the clone keeps its vanilla ground look.
            if (oldRs.Count > 0)
            {
                // The renderer with the largest local mesh bounds is the size reference. All of
                // them are disabled, not destroyed.
                MeshRenderer oldR = oldRs.OrderByDescending(r => r.GetComponent<MeshFilter>().sharedMesh.bounds.size.sqrMagnitude).First();
                MeshFilter oldMf = oldR.GetComponent<MeshFilter>();
                oldBounds = ToSpace(oldMf.sharedMesh.bounds, clone.transform.worldToLocalMatrix * oldR.transform.localToWorldMatrix);
                foreach (MeshRenderer r in oldRs) r.enabled = false;
                // The new drop visual is later reparented under this renderer so it follows that
                // transform.
                attachRoot = oldR.transform;
                layer = oldR.gameObject.layer;
                source = oldMf.sharedMesh.name;
            }
            else if (removedVisualBounds.HasValue)
            {
                // Bounds saved by SwapWornVisual, already in the clone's local space.
                oldBounds = removedVisualBounds.Value;
                attachRoot = clone.transform;
                layer = clone.layer;
                source = "<removed attach>";
            }
            else
            {
                Logger.LogWarning("NHVJ: " + g.Item + ": no ground MeshRenderer; ground visual not replaced");
                return;
            }

            // Instantiated under the clone so the placement below can be computed in the clone's
            // local space.
            GameObject drop = Instantiate(g.Drop, clone.transform, false);
            drop.name = g.Item + "_DropVisual";
            // Colliders in the bundled drop are removed, so the instance adds no collision of its
            // own.
            foreach (Collider col in drop.GetComponentsInChildren<Collider>(true)) DestroyImmediate(col);
            foreach (Transform t in drop.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            // The drop asset root must carry a MeshRenderer and a MeshFilter. Otherwise this
            // throws and RegisterItem discards the item.
            drop.GetComponent<MeshRenderer>().sharedMaterials = mats;

            // Scale to the largest extent of the vanilla ground visual; when the vanilla bounds
            // are flat, turn the drop -90 degrees about X.
            Vector3 myBounds = drop.GetComponent<MeshFilter>().sharedMesh.bounds.size;
            // Flat means the height is under half of both other sizes. For example, bounds (0.8,
            // 0.2, 0.6) give 0.2 < 0.4 and 0.2 < 0.3, so the drop is rotated.
            bool flat = oldBounds.size.y < oldBounds.size.x * 0.5f && oldBounds.size.y < oldBounds.size.z * 0.5f;
            // Matches the largest sides. With a vanilla maximum of 0.8 and a drop maximum of 1.6
            // the scale is 0.5. Zero-size meshes give NaN or infinity and fall back to 1.
            float scale = Mathf.Max(oldBounds.size.x, oldBounds.size.y, oldBounds.size.z) / Mathf.Max(myBounds.x, myBounds.y, myBounds.z);
            if (scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale)) scale = 1f;
            drop.transform.localRotation = flat ? Quaternion.Euler(-90f, 0f, 0f) : Quaternion.identity;
            drop.transform.localScale = Vector3.one * scale;
            // Centres the drop on the vanilla bounds, still in the clone's space.
            drop.transform.localPosition = oldBounds.center;
            // worldPositionStays true keeps the placement computed above while the drop moves
            // under attachRoot.
            drop.transform.SetParent(attachRoot, true);

            // Reports how many more renderers were hidden besides the one used as the size
            // reference.
            Logger.LogInfo("NHVJ: " + g.Item + ": ground visual: vanilla '" + source + "' (+" + Math.Max(0, oldRs.Count - 1) + " more) hidden, size="
                           + oldBounds.size.ToString("F3") + " scale=" + scale.ToString("F3") + " flat=" + flat);
        }

        // True when t or one of its parents below root has a name starting with "attach".
        private static bool IsUnderAttach(Transform t, Transform root)
        {
            // The root itself is never tested, and the walk also stops at a null parent. Any name
            // starting with "attach" matches, including "attach_skin".
            while (t && t != root)
            {
                if (t.name.StartsWith("attach")) return true;
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Maps all eight box corners through m and encloses them, so a rotated box gives an
        /// axis-aligned box that contains it.
        /// </summary>
        private static Bounds ToSpace(Bounds b, Matrix4x4 m)
        {
            Vector3 c = b.center, e = b.extents;
            // Corner index 0 is center minus extents and seeds the box. Corners 1 to 7 pick the
            // sign of each axis from bits 1, 2 and 4, so index 7 is center plus extents.
            Bounds r = new Bounds(m.MultiplyPoint3x4(c - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
                r.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
            return r;
        }

        /// <summary>
        /// Copies armor, durability, weight, quality, upgrade and modifier values field by field.
        /// Set and effect data is always cleared instead of copied.
        /// </summary>
        private static void CopyVanillaStats(ItemDrop.ItemData.SharedData s, ItemDrop.ItemData.SharedData v, Garment g)
        {
            s.m_armor = v.m_armor;
            s.m_armorPerLevel = v.m_armorPerLevel;
            s.m_weight = v.m_weight;
            s.m_scaleWeightByQuality = v.m_scaleWeightByQuality;
            s.m_scaleByQuality = v.m_scaleByQuality;
            s.m_maxDurability = v.m_maxDurability;
            s.m_durabilityPerLevel = v.m_durabilityPerLevel;
            s.m_useDurability = v.m_useDurability;
            s.m_useDurabilityDrain = v.m_useDurabilityDrain;
            s.m_canBeReparied = v.m_canBeReparied;
            s.m_destroyBroken = v.m_destroyBroken;
            s.m_maxQuality = v.m_maxQuality;
            s.m_movementModifier = v.m_movementModifier;
            s.m_equipDuration = v.m_equipDuration;
            s.m_upgradeChance = v.m_upgradeChance;
            s.m_breakChance = v.m_breakChance;
            s.m_successUpgradeSteps = v.m_successUpgradeSteps;
            s.m_breakReturnIngreientsAmount = v.m_breakReturnIngreientsAmount;
            // Copied into a new list, so edits to the item's modifiers do not change the iron
            // prefab's list. A null source gives an empty list.
            s.m_damageModifiers = v.m_damageModifiers != null ? new List<HitData.DamageModPair>(v.m_damageModifiers) : new List<HitData.DamageModPair>();
            s.m_heatResistanceModifier = v.m_heatResistanceModifier;
            s.m_eitrRegenModifier = v.m_eitrRegenModifier;
            s.m_homeItemsStaminaModifier = v.m_homeItemsStaminaModifier;
            s.m_jumpStaminaModifier = v.m_jumpStaminaModifier;
            s.m_attackStaminaModifier = v.m_attackStaminaModifier;
            s.m_blockStaminaModifier = v.m_blockStaminaModifier;
            s.m_dodgeStaminaModifier = v.m_dodgeStaminaModifier;
            s.m_swimStaminaModifier = v.m_swimStaminaModifier;
            s.m_sneakStaminaModifier = v.m_sneakStaminaModifier;
            s.m_runStaminaModifier = v.m_runStaminaModifier;
            // Cleared even when the source has no set, so nothing from the bronze base survives
            // either.
            s.m_setName = "";
            s.m_setSize = 0;
            s.m_setStatusEffect = null;
            s.m_equipStatusEffect = null;
            // Only warns. The source's set name, size and effects are never carried over.
            if (!string.IsNullOrEmpty(v.m_setName) || v.m_setStatusEffect || v.m_equipStatusEffect)
                Log.LogWarning("NHVJ: " + g.Item + ": vanilla " + g.StatsFrom + " has set/effect data (set '" + v.m_setName + "' size " + v.m_setSize + "); not copied (no set bonus by design)");
        }

        /// <summary>
        /// Formats the stats that matter for checking the copy in the log.
        /// </summary>
        private static string StatsText(ItemDrop.ItemData.SharedData s)
        {
            return "armor=" + s.m_armor + " (+" + s.m_armorPerLevel + "/lvl) durability=" + s.m_maxDurability + " (+" + s.m_durabilityPerLevel + "/lvl)"
                 + " weight=" + s.m_weight + " maxQuality=" + s.m_maxQuality + " movement=" + s.m_movementModifier + " set='" + s.m_setName + "'";
        }

        // Runtime stats/recipe refresh from the vanilla iron prefabs and the game's own recipes
        // (replaces the forge fallback recipe).
        private void OnItemsRegisteredFejd()
        {
            // False leaves a missing vanilla recipe unreported at this stage.
            ApplyVanillaIronData(false);
        }

        private void OnItemsRegistered()
        {
            // True makes a missing vanilla recipe produce a warning.
            ApplyVanillaIronData(true);
        }

        /// <summary>
        /// Can run several times. Each run copies the stats again and rebuilds the resource list
        /// from the game's iron recipe, so repeated calls give the same result.
        /// </summary>
        private void ApplyVanillaIronData(bool inWorld)
        {
            try
            {
                ObjectDB odb = ObjectDB.instance;
                // With no ObjectDB instance, nothing is updated.
                if (!odb) return;
                foreach (Garment g in garments)
                {
                    GameObject itemPrefab = odb.GetItemPrefab(g.Item);
                    GameObject statsPrefab = odb.GetItemPrefab(g.StatsFrom);
                    ItemDrop drop = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;
                    ItemDrop statsDrop = statsPrefab ? statsPrefab.GetComponent<ItemDrop>() : null;
                    // Skips the copy when both prefabs point at the same shared data, where
                    // copying would change nothing.
                    if (drop && statsDrop && drop.m_itemData.m_shared != statsDrop.m_itemData.m_shared)
                        CopyVanillaStats(drop.m_itemData.m_shared, statsDrop.m_itemData.m_shared, g);

                    // Garments that failed to register have no recipe here and are skipped.
                    Recipe recipe = g.Recipe != null ? g.Recipe.Recipe : null;
                    if (!recipe) continue;
                    // Takes the first recipe that produces the iron item and has resources,
                    // leaving out this item's own recipe.
                    Recipe src = odb.m_recipes != null
                        ? odb.m_recipes.FirstOrDefault(r => r && r != recipe && r.m_item && r.m_item.name == g.StatsFrom && r.m_resources != null && r.m_resources.Length > 0)
                        : null;
                    if (!src)
                    {
                        if (inWorld) Logger.LogWarning("NHVJ: " + g.Item + ": vanilla recipe for " + g.StatsFrom + " not found in ObjectDB; keeping the fallback recipe");
                        continue;
                    }
                    recipe.m_craftingStation = src.m_craftingStation;
                    recipe.m_repairStation = src.m_repairStation;
                    recipe.m_minStationLevel = src.m_minStationLevel;
                    // Always crafts one item, whatever amount the source recipe yields.
                    recipe.m_amount = 1;
                    recipe.m_requireOnlyOneIngredient = src.m_requireOnlyOneIngredient;
                    recipe.m_qualityResultAmountMultiplier = src.m_qualityResultAmountMultiplier;
                    // Builds new Requirement objects and skips null entries or entries without an
                    // item, so the vanilla recipe's entries are never shared or changed.
                    recipe.m_resources = src.m_resources.Where(r => r != null && r.m_resItem).Select(r => new Piece.Requirement
                    {
                        m_resItem = r.m_resItem,
                        m_amount = r.m_amount,
                        m_extraAmountOnlyOneIngredient = r.m_extraAmountOnlyOneIngredient,
                        m_amountPerLevel = r.m_amountPerLevel,
                        m_upgraderResource = r.m_upgraderResource,
                        m_recover = r.m_recover,
                    }).ToArray();
                    Logger.LogInfo("NHVJ: " + g.Item + ": recipe copied from " + src.name + ": station="
                                   + (recipe.m_craftingStation ? recipe.m_craftingStation.name : "<none>") + " level=" + recipe.m_minStationLevel
                                   + " resources=" + string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount + " (+" + r.m_amountPerLevel + "/lvl)"
                                                                                                       + (r.m_upgraderResource ? " [upgrade item]" : "")).ToArray())
                                   + (drop ? " stats: " + StatsText(drop.m_itemData.m_shared) : ""));
                }
            }
            catch (Exception e)
            {
                Logger.LogError("NHVJ: applying vanilla iron data failed: " + e);
            }
        }

        /// <summary>
        /// Removes all three handlers. RegisterItems has normally removed itself already, and
        /// removing an absent handler does nothing.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterItems;
            ItemManager.OnItemsRegisteredFejd -= OnItemsRegisteredFejd;
            ItemManager.OnItemsRegistered -= OnItemsRegistered;
        }

        /// <summary>
        /// Created in Awake with PluginGUID as its id.
        /// </summary>
        private Harmony harmony;
        /// <summary>
        /// Passed from SwapWornVisual to SwapDropVisual for the same garment. It is null when no
        /// removed attach child had a mesh.
        /// </summary>
        private Bounds? removedVisualBounds;
        /// <summary>
        /// Collects each Custom/Creature copy created by BuildMaterials.
        /// </summary>
        private readonly List<Material> runtimeMaterials = new List<Material>();
    }
}
