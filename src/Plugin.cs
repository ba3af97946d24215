/*
 * Loads an asset bundle from the plugin's own folder and, once Jotunn reports vanilla prefabs
 * available, clones the bronze sword into a forge-craftable item whose vanilla blade mesh is
 * hidden and replaced by the bundle's visual. Awake only loads the assets, creates the camp and
 * subscribes RegisterItem. RegisterItem unsubscribes itself, then builds the item. SwapVisual
 * stores the installed visual and its glow light in fields, which RegisterItem hands to GlowAura;
 * the cloned prefab goes to JesterCryCamp. A failure during registration is logged, and any clone
 * already made is destroyed.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace NH_JesterSword02
{
    /// <summary>
    /// BepInDependency makes BepInEx load Jotunn first and refuse to load this plugin without
    /// Jotunn 2.30.1 or newer.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", "2.30.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.evdabex.jestersword02test";
        public const string PluginName = "NH Chaos Blade";
        public const string PluginVersion = "1.1.2";
        private const string BundleFile = "nh_jestersword02";
        private const string VisualAssetName = "NH_JesterSword02";
        private const string VisualRuntimeName = "NH_JesterSword02_Visual";
        private const string ItemName = "NH_JesterSword02";
        private const string BaseItem = "SwordBronze";
        /// <summary>
        /// A child path relative to the clone's root, given to Transform.Find; the "(1)" is part of
        /// the child's name and must match exactly.
        /// </summary>
        private const string VanillaMeshPath = "attach/Viking_Sword (1)";

        private static readonly Vector3 VisualLocalPosition = new Vector3(0.000f, -0.010f, 0.300f);
        /// <summary>
        /// A unit quaternion with w = 0 is a 180° turn, here about the normalized axis (0, 1, 1),
        /// applied relative to the attach transform.
        /// </summary>
        private static readonly Quaternion VisualLocalRotation = new Quaternion(0f, 0.7071068f, 0.7071068f, 0f);
        private static readonly Vector3 VisualLocalScale = Vector3.one;

        private const string GlowName = "NH_JesterSword02_Glow";
        private const string IconAssetName = "NH_JesterSword02_Icon";

        private AssetBundle bundle;
        private GameObject visualPrefab;
        private Sprite iconSprite;
        /// <summary>
        /// Stays null if Awake returns early, so later calls on it are guarded.
        /// </summary>
        private JesterCryCamp camp;
        /// <summary>
        /// Set by SwapVisual and read by RegisterItem's aura step; null until SwapVisual succeeds.
        /// </summary>
        private GameObject installedVisual;
        /// <summary>
        /// Can stay null even after a successful swap when the visual has no light named GlowName.
        /// </summary>
        private Light installedGlow;

        private void Awake()
        {
            try
            {
                // Uses the assembly's own location, so the bundle file must sit in the same folder
                // as the plugin DLL.
                string pluginDir = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                string bundlePath = System.IO.Path.Combine(pluginDir, BundleFile);
                if (!System.IO.File.Exists(bundlePath))
                {
                    Logger.LogError("NHJS2: bundle missing: " + bundlePath);
                    // Each early return happens before the event subscription at the end, so a
                    // missing asset means no item is registered at all.
                    return;
                }
                bundle = Jotunn.Utils.AssetUtils.LoadAssetBundle(bundlePath);
                if (!bundle)
                {
                    Logger.LogError("NHJS2: failed to load bundle " + bundlePath);
                    return;
                }
                visualPrefab = bundle.LoadAsset<GameObject>(VisualAssetName);
                if (!visualPrefab)
                {
                    Logger.LogError("NHJS2: bundle has no prefab NH_JesterSword02; assets: " + string.Join(", ", bundle.GetAllAssetNames()));
                    return;
                }
                // The visual prefab cannot share its name with the item prefab we register.
                visualPrefab.name = VisualRuntimeName;
                Logger.LogInfo("NHJS2: bundle loaded, visual prefab found: " + VisualAssetName + " (renamed in memory to " + visualPrefab.name + ")");

                // baked inventory icon; when absent, a rendered fallback is used later
                iconSprite = bundle.LoadAsset<Sprite>(IconAssetName);
                if (iconSprite)
                {
                    Logger.LogInfo("NHJS2: icon sprite found in bundle: " + iconSprite.name + " " + (int)iconSprite.rect.width + "x" + (int)iconSprite.rect.height);
                }
                else
                {
                    Logger.LogWarning("NHJS2: icon sprite " + IconAssetName + " not in bundle; will fall back to a RenderManager render. Assets: " + string.Join(", ", bundle.GetAllAssetNames()));
                }

                // Created before the subscription so RegisterItem can hand it the finished prefab.
                camp = new JesterCryCamp(Config, Logger);

                GlowAura.BindConfig(Config);
                // Subscribing is the last step of the try block; any earlier failure leaves
                // RegisterItem unhooked.
                PrefabManager.OnVanillaPrefabsAvailable += RegisterItem;
            }
            catch (Exception ex)
            {
                Logger.LogError("NHJS2: Awake failed: " + ex);
            }
        }

        private void RegisterItem()
        {
            // Unhooks first so that a later raise of the event does not run the registration a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterItem;
            // Declared outside the try block so the catch can destroy a half-built clone.
            CustomItem item = null;
            try
            {
                // 1. base ItemDrop must exist
                if (!PrefabManager.Instance.GetPrefab(BaseItem))
                {
                    throw new InvalidOperationException("vanilla base prefab missing: " + BaseItem);
                }

                // 2. name must not already belong to a real prefab (the bundle visual we renamed is NOT one)
                GameObject existing = PrefabManager.Instance.GetPrefab(ItemName);
                if (existing)
                {
                    Logger.LogWarning("NHJS2: GetPrefab(\"" + ItemName + "\") returned '" + existing.name + "' (" + (existing == visualPrefab ? "our bundle visual via a stale cache entry" : "another object") + ")");
                    if (existing == visualPrefab)
                    {
                        // purge the stale cache hit and look again before concluding the name is taken
                        PrefabManager.Cache.Clear<GameObject>();
                        existing = PrefabManager.Instance.GetPrefab(ItemName);
                    }
                    if (existing)
                    {
                        throw new InvalidOperationException("prefab name already taken: " + ItemName + " -> " + existing.name);
                    }
                }
                else
                {
                    Logger.LogInfo("NHJS2: GetPrefab(\"" + ItemName + "\") returned null; name is free");
                }

                // 3. clone SwordBronze + recipe forge1: Bronze 8 + Wood 2 + LeatherScraps 4 (per level 4/1/2)
                ItemConfig cfg = new ItemConfig();
                cfg.Name = "Chaos Blade";
                cfg.Description = "A blade of pure chaos, touched by BRIVINIA.";
                cfg.CraftingStation = CraftingStations.Forge;
                cfg.MinStationLevel = 1;
                // Arguments are item, amount, amount per level and recover. Per-level amounts
                // price upgrades, so going from quality 1 to 2 costs Bronze 4, Wood 1 and
                // LeatherScraps 2, and recover lets the materials come back on deconstruction.
                cfg.Requirements = new RequirementConfig[]
                {
                    new RequirementConfig("Bronze", 8, 4, true),
                    new RequirementConfig("Wood", 2, 1, true),
                    new RequirementConfig("LeatherScraps", 4, 2, true),
                };
                // Without a bundled sprite, Icons stays unset and the clone keeps the base sword's
                // icons until step 5 replaces them.
                if (iconSprite) cfg.Icons = new Sprite[] { iconSprite };
                item = new CustomItem(ItemName, BaseItem, cfg);
                if (!item.ItemPrefab || !item.ItemDrop)
                {
                    throw new InvalidOperationException("failed to clone " + BaseItem);
                }

                // 4. replace vanilla attach/Viking_Sword mesh with bundle mesh
                SwapVisual(item.ItemPrefab);

                // 5. icon: keep the bundled icon; RenderManager fallback only when there is none
                if (!iconSprite)
                {
                    // Rendering runs after SwapVisual, so the fallback icon shows the bundle mesh
                    // rather than the hidden vanilla one.
                    Sprite rendered = RenderManager.Instance.Render(item.ItemPrefab, RenderManager.IsometricRotation);
                    if (rendered)
                    {
                        rendered.name = "NH_JesterSword02_Icon_Rendered";
                        iconSprite = rendered;
                        Logger.LogWarning("NHJS2: using RenderManager fallback icon");
                    }
                }
                if (iconSprite)
                {
                    // Written directly on the shared item data so it overrides whatever icons the
                    // clone inherited.
                    item.ItemDrop.m_itemData.m_shared.m_icons = new Sprite[] { iconSprite };
                }

                // 6. glow + smoke aura on the installed visual. Failure is logged but never breaks
                // registration -- the aura is cosmetic only.
                try
                {
                    // installedVisual and installedGlow were filled by the SwapVisual call just
                    // above.
                    GlowAura.Install(installedVisual, installedGlow, Logger);
                }
                catch (Exception auraEx)
                {
                    Logger.LogError("NHJS2: glow/smoke aura setup failed (sword still registered): " + auraEx);
                }

                // 7. logging
                Sprite[] icons = item.ItemDrop.m_itemData.m_shared.m_icons;
                if (icons != null && icons.Length > 0 && icons[0])
                {
                    Logger.LogInfo("NHJS2: icon set " + icons[0].name + " " + (int)icons[0].rect.width + "x" + (int)icons[0].rect.height);
                }
                else
                {
                    Logger.LogError("NHJS2: item has NO icon (m_icons empty)");
                }
                // Checked before AddItem; throwing here sends control to the catch, which destroys
                // the clone.
                if (item.Recipe == null || item.Recipe.Recipe == null)
                {
                    throw new InvalidOperationException("Jotunn created no recipe for " + ItemName);
                }
                Logger.LogInfo("NHJS2: recipe added (forge 1: Bronze 8, Wood 2, LeatherScraps 4) name=" + item.Recipe.Recipe.name + " perLevel(Bronze 4, Wood 1, LeatherScraps 2)");

                // A rejected item also ends in the catch, so no unregistered clone is left behind.
                if (!ItemManager.Instance.AddItem(item))
                {
                    throw new InvalidOperationException("ItemManager rejected " + ItemName);
                }
                Logger.LogInfo(ItemName + " registered");
                Logger.LogInfo("NHJS2: clone of " + BaseItem + "; test with: spawn " + ItemName);

                // 8. Jester's Cry summon camp
                if (camp != null) camp.Build(item.ItemPrefab);
            }
            catch (Exception ex)
            {
                Logger.LogError("NHJS2: " + ItemName + " registration failed: " + ex);
                // Object.Destroy is deferred to the end of the frame, so the clone still exists
                // while the error is logged.
                if (item != null && item.ItemPrefab) UnityEngine.Object.Destroy(item.ItemPrefab);
            }
        }

        private void SwapVisual(GameObject clone)
        {
            Transform attach = clone.transform.Find("attach");
            Transform vanilla = clone.transform.Find(VanillaMeshPath);
            // Both transforms are needed: attach becomes the parent of the new visual, and the
            // vanilla mesh supplies the renderer to hide and the layer to copy.
            if (!attach || !vanilla)
            {
                throw new InvalidOperationException("clone lacks attach/Viking_Sword (1)");
            }
            // disable vanilla visual renderer only; the transform path stays in place
            MeshRenderer vr = vanilla.GetComponent<MeshRenderer>();
            if (!vr)
            {
                throw new InvalidOperationException("attach/Viking_Sword (1) has no MeshRenderer");
            }
            // Only the renderer is switched off; the vanilla transform and any other components on
            // it stay on the clone.
            vr.enabled = false;
            // worldPositionStays is false, so the local position, rotation and scale set next are
            // taken relative to attach.
            GameObject visual = UnityEngine.Object.Instantiate<GameObject>(visualPrefab, attach, false);
            // Force the full runtime object name instead of the instantiated clone name.
            visual.name = VisualRuntimeName;
            visual.transform.localPosition = VisualLocalPosition;
            visual.transform.localRotation = VisualLocalRotation;
            visual.transform.localScale = VisualLocalScale;
            // no colliders on visual
            int removed = 0;
            foreach (Collider c in visual.GetComponentsInChildren<Collider>(true))
            {
                // DestroyImmediate removes the colliders before this method returns and the prefab
                // is registered, instead of at the end of the frame.
                UnityEngine.Object.DestroyImmediate(c);
                removed++;
            }
            // The layer is copied from the vanilla mesh onto every child of the visual, including
            // inactive ones, so the visual sits on the same layer as the mesh it replaces.
            int layer = vanilla.gameObject.layer;
            foreach (Transform t in visual.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }
            foreach (MeshRenderer r in visual.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material m = r.sharedMaterial;
                Shader shader = m ? m.shader : null;
                // Diagnostic only: logs each renderer's first material and whether its shader is
                // supported on the running platform.
                Logger.LogInfo("NHJS2: visual renderer " + r.name + " materials=" + r.sharedMaterials.Length + " material=" + (m ? m.name : "<null>") + " shader=" + (shader ? shader.name : "<null>") + " supported=" + (shader && shader.isSupported));
            }
            // authored glow light on the installed visual
            Light glow = null;
            foreach (Light li in visual.GetComponentsInChildren<Light>(true))
            {
                // Takes the first light whose name matches exactly, and inactive children are
                // searched too; glow stays null if none matches.
                if (li.name == GlowName) { glow = li; break; }
            }
            if (glow)
            {
                Logger.LogInfo("NHJS2: glow light " + glow.name + " type=" + glow.type + " color=" + glow.color.ToString("F3") + " intensity=" + glow.intensity.ToString("F2") + " range=" + glow.range.ToString("F2") + " shadows=" + glow.shadows + " renderMode=" + glow.renderMode + " localPos=" + glow.transform.localPosition.ToString("F4") + " enabled=" + glow.enabled);
            }
            else
            {
                Logger.LogWarning("NHJS2: glow light " + GlowName + " not found on visual");
            }
            // These fields are read right after this method returns by RegisterItem's aura step.
            installedVisual = visual;
            installedGlow = glow;
            Logger.LogInfo("NHJS2: visual installed under attach at pos " + VisualLocalPosition.ToString("F4") + " rot " + VisualLocalRotation.ToString("F7") + " scale " + VisualLocalScale.ToString("F3") + "; vanilla renderer disabled; colliders removed from visual=" + removed + "; layer=" + layer);
        }

        /// <summary>
        /// Removes the subscription in case the event never fired, and lets the camp undo its own
        /// hooks.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterItem;
            if (camp != null) camp.Unhook();
        }
    }
}
